/*
 * Lets a placed marker act as a fish pond: on the peer that owns the marker it breeds fish, and
 * for fish this peer owns it keeps them inside walls that players have built. A repeating invoke
 * runs the breeding tick, which groups swimming vanilla fish by species, picks a pair that are
 * close together and spawns one child between them. Each species has its own cooldown stored on
 * the marker's ZDO. Update runs wall containment at a configured interval: it records fish, gives
 * each one a last safe checkpoint, and steers or teleports fish that cross a wall. A static list
 * of live markers lets each fish be claimed by its nearest pond. CollectSurplus lets the local
 * player take every fish of a species past the first two.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimFishBreeding
{
    /// <summary>
    /// Expects a ZNetView on the same GameObject; it is read once in Awake, and every later path
    /// checks it before use.
    /// </summary>
    public sealed class FishPondMarker : MonoBehaviour
    {
        /// <summary>
        /// Static, so the missing-method warning is logged once per process, not once per marker.
        /// </summary>
        private static bool _warnedWaterCheck;
        private ZNetView _netView;
        private const float TickIntervalSeconds = 15f;
        /// <summary>
        /// Every marker adds itself here in Awake and removes itself in OnDestroy;
        /// BelongsToThisPond scans this list to settle which marker owns a fish.
        /// </summary>
        private static readonly List<FishPondMarker> ActivePonds = new();
        /// <summary>
        /// Fish tracked by containment, keyed by Unity instance ID. An entry is added when a fish
        /// is first seen swimming inside the walls. It is dropped once the fish is destroyed, no
        /// longer owned here, hooked, or outside the radius.
        /// </summary>
        private readonly Dictionary<int, FishInsideRecord> _fishInside = new();
        /// <summary>
        /// Reused buffer for keys to drop, because the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<int> _removeRecords = new();
        /// <summary>
        /// Null if the method is not found; IsSwimming then returns false for every fish, so
        /// breeding, containment and harvest all ignore fish.
        /// </summary>
        private static readonly MethodInfo IsOutOfWaterMethod =
            AccessTools.Method(typeof(Fish), "IsOutOfWater");
        /// <summary>
        /// Null if not found, in which case IsHookedByPlayer treats every fish as not hooked.
        /// </summary>
        private static readonly MethodInfo FishIsHookedMethod =
            AccessTools.Method(typeof(Fish), "IsHooked");
        private static bool _warnedWaypoint;
        /// <summary>
        /// Read by FishHeading and written by SteerInward, but only while its type is Vector3.
        /// </summary>
        private static readonly FieldInfo FishWaypointField =
            AccessTools.Field(typeof(Fish), "m_waypoint");

        /// <summary>
        /// Distance of the sphere cast along the fish's heading when looking for a wall ahead.
        /// </summary>
        private const float WallLookAheadMeters = 1.7f;
        /// <summary>
        /// A position this close to a wall is never stored as a checkpoint, so a rescue teleport
        /// does not land right against the wall.
        /// </summary>
        private const float SafeCheckpointWallClearance = 0.85f;
        /// <summary>
        /// Minimum seconds between two teleports of the same fish, measured against its
        /// LastRescueTime.
        /// </summary>
        private const float RescueCooldownSeconds = 1.5f;
        /// <summary>
        /// Time since the last containment pass, built up from deltaTime in Update.
        /// </summary>
        private float _containmentTime;
        private void Awake()
        {
            _netView = GetComponent<ZNetView>();
            ActivePonds.Add(this);
            // The random first delay of 7 to 11 seconds spreads out the first ticks of markers
            // loaded together; after that each marker ticks every 15 seconds.
            InvokeRepeating(nameof(BreedingTick), UnityEngine.Random.Range(7f, 11f), TickIntervalSeconds);
        }
        private void OnDestroy()
        {
            // Stops the repeating tick, and removing the marker from the registry lets nearby
            // markers claim its fish again.
            CancelInvoke(nameof(BreedingTick));
            ActivePonds.Remove(this);
            _fishInside.Clear();
        }

        private void Update()
        {
            // The null checks keep Update doing nothing until the plugin's config entries exist.
            if (FishBreedingPlugin.PreventWallEscape == null || !FishBreedingPlugin.PreventWallEscape.Value
                || FishBreedingPlugin.ModEnabled == null || !FishBreedingPlugin.ModEnabled.Value)
            {
                return;
            }

            // Example: with an interval of 0.5 s at 60 fps, a pass runs about every 30 frames.
            _containmentTime += Time.deltaTime;
            if (_containmentTime < FishBreedingPlugin.ContainmentInterval.Value)
            {
                return;
            }

            // Reset to zero instead of subtracting the interval, so leftover time is dropped and
            // at most one pass runs per frame.
            _containmentTime = 0f;
            // An exception is logged and not rethrown, so the next interval simply tries again.
            try
            {
                KeepFishBehindWalls();
            }
            catch (Exception ex)
            {
                FishBreedingPlugin.LogBreedingWarning("Wall containment check failed: " + ex);
            }
        }

        /// <summary>
        /// Works in two phases: first it picks up new fish that are inside this pond's walls, then
        /// it checks every tracked fish against its checkpoint and the pond centre. Results are
        /// held in _fishInside between passes.
        /// </summary>
        private void KeepFishBehindWalls()
        {
            if (_netView == null || !_netView.IsValid() || ZNetScene.instance == null)
            {
                return;
            }

            float pondRadius = FishBreedingPlugin.PondRadius.Value;
            float pondRadiusSq = pondRadius * pondRadius;

            // Acquire only fish inside this marker's horizontal territory on hosts we control.
            foreach (Fish fish in UnityEngine.Object.FindObjectsOfType<Fish>())
            {
                if (fish == null)
                {
                    continue;
                }

                ZNetView fishView = fish.GetComponent<ZNetView>();
                // Only fish whose network object this peer owns are tracked and moved.
                if (fishView == null || !fishView.IsValid() || !fishView.IsOwner())
                {
                    continue;
                }

                int id = fish.GetInstanceID();
                if (_fishInside.ContainsKey(id))
                {
                    continue;
                }

                Vector3 pos = fish.transform.position;
                // A cheap horizontal test first, so that BelongsToThisPond, which scans every
                // marker, only runs for nearby fish.
                if (HorizontalDistanceSq(pos, transform.position) > pondRadiusSq)
                {
                    continue;
                }
                if (!BelongsToThisPond(pos) || !IsSwimming(fish))
                {
                    continue;
                }
                Vector3 shoreReferencePosition = PondReferenceAtHeight(pos.y);
                // A wall between the centre (at the fish's height) and the fish means the fish is
                // already outside the walls. It is never picked up, so it is not pulled inside.
                if (HasBuiltWallBetween(shoreReferencePosition, pos))
                {
                    continue;
                }

                // The checkpoint starts at the fish. If the fish is within 0.85 m of a wall, the
                // checkpoint moves 1 m toward the centre, but only if that step does not cross a
                // wall.
                Vector3 safePosition = pos;
                if (IsNearBuiltWall(pos, SafeCheckpointWallClearance))
                {
                    Vector3 inward = InwardTarget(pos, 1f);
                    if (!HasBuiltWallBetween(pos, inward))
                    {
                        safePosition = inward;
                    }
                }

                _fishInside.Add(id, new FishInsideRecord { Fish = fish, LastSafePosition = safePosition });
            }

            // Second phase: check every tracked fish.
            _removeRecords.Clear();

            foreach (KeyValuePair<int, FishInsideRecord> pair in _fishInside)
            {
                FishInsideRecord record = pair.Value;
                Fish fish = record.Fish;
                if (fish == null)
                {
                    _removeRecords.Add(pair.Key);
                    continue;
                }

                ZNetView fishView = fish.GetComponent<ZNetView>();
                if (fishView == null || !fishView.IsValid() || !fishView.IsOwner())
                {
                    _removeRecords.Add(pair.Key);
                    continue;
                }

                // A hooked fish is released from tracking, so containment does not teleport it
                // back while a player reels it in.
                if (IsHookedByPlayer(fish))
                {
                    _removeRecords.Add(pair.Key);
                    continue;
                }

                Vector3 pos = fish.transform.position;

                Vector3 safe = record.LastSafePosition;
                // Two tests: the segment from the last checkpoint to the fish, and a horizontal
                // ray from the centre to the fish at checkpoint height. If either hits a wall, the
                // fish has passed through one.
                bool safeCrossed = HasBuiltWallBetween(safe, pos);
                bool shoreCrossed = HasBuiltWallBetween(PondReferenceAtHeight(safe.y), new Vector3(pos.x, safe.y, pos.z));

                if (safeCrossed || shoreCrossed)
                {
                    // A fish still within 0.6 m of a wall is only steered inward, not teleported;
                    // its record and checkpoint stay as they are.
                    if (IsNearBuiltWall(pos, 0.6f))
                    {
                        if (IsSwimming(fish))
                        {
                            SteerInward(fish, pos, true);
                        }
                        continue;
                    }

                    // LastRescueTime starts at -100, so a fish's first rescue is never held back
                    // by the cooldown.
                    if (Time.time - record.LastRescueTime < RescueCooldownSeconds)
                        continue;

                    // Sends the fish back to its checkpoint, clears its momentum, and then aims it
                    // at the centre from there.
                    TeleportToSafeSide(fish, safe);
                    record.LastRescueTime = Time.time;
                    SteerInward(fish, safe, true);
                    continue;
                }

                float distanceSqFromCenter = HorizontalDistanceSq(pos, transform.position);
                // Example: with a radius of 10, fish past 8.75 m from the centre that are heading
                // outward get steered.
                float nearBoundary = pondRadius - 1.25f;
                // A fish beyond the radius without any wall crossing is let go; if it comes back
                // it is picked up again with a new checkpoint.
                if (distanceSqFromCenter > pondRadiusSq)
                {
                    _removeRecords.Add(pair.Key);
                    continue;
                }

                if (!IsSwimming(fish))
                {
                    continue;
                }

                Vector3 heading = FishHeading(fish, pos);
                bool wallAhead = IsWallAhead(pos, heading, WallLookAheadMeters);
                // A positive dot product means the heading has a part pointing away from the
                // centre. A fish moving along the edge or inward is left alone.
                bool nearOutward = distanceSqFromCenter > (nearBoundary * nearBoundary)
                                   && Vector3.Dot(heading, pos - transform.position) > 0f;

                if (wallAhead || nearOutward)
                {
                    // Steering is stronger only when a wall is actually ahead; drifting near the
                    // edge gets the gentler blend.
                    SteerInward(fish, pos, wallAhead);
                    continue;
                }

                // A fish that merely passed close to a wall is not a trustworthy checkpoint;
                // only refresh when clear.
                if (distanceSqFromCenter < (pondRadius - 0.75f) * (pondRadius - 0.75f)
                    && !IsNearBuiltWall(pos, SafeCheckpointWallClearance))
                {
                    // Example: with a radius of 10, the checkpoint only moves while the fish is
                    // within 9.25 m of the centre and at least 0.85 m from any wall.
                    record.LastSafePosition = pos;
                }
            }

            // Removals happen here, after enumeration is finished.
            foreach (int key in _removeRecords)
            {
                _fishInside.Remove(key);
            }
        }

        /// <summary>
        /// Returns a point the given distance from the position toward the marker, measured
        /// horizontally and keeping the position's height. Within about 0.14 m of the centre (a
        /// squared distance of 0.02) there is no usable direction, so the position is returned
        /// unchanged.
        /// </summary>
        private Vector3 InwardTarget(Vector3 position, float meters)
        {
            Vector3 inward = transform.position - position;
            inward.y = 0f;
            if (inward.sqrMagnitude < 0.02f)
            {
                return position;
            }

            return position + inward.normalized * meters;
        }

        /// <summary>
        /// Sets both the Rigidbody and the transform, and zeroes both velocities so the fish does
        /// not keep the momentum that carried it through the wall.
        /// </summary>
        private static void TeleportToSafeSide(Fish fish, Vector3 safe)
        {
            Rigidbody body = fish.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = safe;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            fish.transform.position = safe;
        }

        /// <summary>
        /// Uses two steering methods together: it writes an inward waypoint into the fish's own
        /// field, and it blends the Rigidbody's horizontal velocity toward the centre. Targets are
        /// 3 m inward near a wall and 2.2 m otherwise.
        /// </summary>
        private void SteerInward(Fish fish, Vector3 position, bool nearWall)
        {
            Vector3 inward = InwardTarget(position, nearWall ? 3f : 2.2f);
            // At the centre, InwardTarget returns the position itself, so there is nothing to
            // steer toward.
            if ((inward - position).sqrMagnitude < 0.02f)
            {
                return;
            }

            // Failure or a missing field is logged once for all markers; velocity steering below
            // still runs either way.
            if (FishWaypointField != null && FishWaypointField.FieldType == typeof(Vector3))
            {
                try
                {
                    FishWaypointField.SetValue(fish, inward);
                }
                catch (Exception ex)
                {
                    if (!_warnedWaypoint)
                    {
                        _warnedWaypoint = true;
                        FishBreedingPlugin.LogBreedingWarning("Fish waypoint steering unavailable: " + ex.Message);
                    }
                }
            }
            else if (!_warnedWaypoint)
            {
                _warnedWaypoint = true;
                FishBreedingPlugin.LogBreedingWarning("Fish.m_waypoint is missing or changed; using gentle velocity steering only.");
            }

            Rigidbody body = fish.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 dir = inward - position;
                dir.y = 0f;
                dir.Normalize();
                Vector3 current = body.velocity;
                Vector3 flat = new Vector3(current.x, 0f, current.z);
                // Example: a fish moving at 2 m/s straight out, with a wall ahead, gets speed 1.3.
                // Blending at 0.55 gives 0.45×2 − 0.55×1.3 = 0.185 m/s still outward, so turning
                // it fully takes more than one pass.
                float speed = Mathf.Clamp(flat.magnitude, 0.5f, 1.3f);
                Vector3 steered = Vector3.Lerp(flat, dir * speed, nearWall ? 0.55f : 0.25f);
                // Vertical velocity is kept, so only horizontal movement is changed.
                body.velocity = new Vector3(steered.x, current.y, steered.z);
            }
        }

        /// <summary>
        /// The heading comes from, in order: horizontal velocity above about 0.17 m/s, then the
        /// direction to the waypoint, then the transform's forward direction. Each is flattened to
        /// the horizontal plane; if none is usable, zero is returned.
        /// </summary>
        private static Vector3 FishHeading(Fish fish, Vector3 position)
        {
            Rigidbody body = fish.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 v = body.velocity;
                v.y = 0f;
                if (v.sqrMagnitude > 0.03f)
                {
                    return v.normalized;
                }
            }

            if (FishWaypointField != null && FishWaypointField.FieldType == typeof(Vector3))
            {
                try
                {
                    Vector3 toWay = (Vector3)FishWaypointField.GetValue(fish) - position;
                    toWay.y = 0f;
                    if (toWay.sqrMagnitude > 0.05f)
                    {
                        return toWay.normalized;
                    }
                }
                catch
                {
                }
            }

            Vector3 forward = fish.transform.forward;
            forward.y = 0f;
            // A zero heading makes IsWallAhead return false, so a fish that is not moving is never
            // steered because of a wall ahead.
            return forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.zero;
        }

        private static bool IsWallAhead(Vector3 position, Vector3 heading, float meters)
        {
            if (heading.sqrMagnitude < 0.01f)
            {
                return false;
            }

            // A 0.2 m sphere is cast; the mask ~4 leaves out layer 2, and trigger colliders are
            // ignored. Every hit is checked, not just the first.
            RaycastHit[] hits = Physics.SphereCastAll(
                position, 0.2f, heading, meters, ~4, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (IsBuiltWallCollider(hit.collider))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsNearBuiltWall(Vector3 position, float meters)
        {
            // Same layer mask and trigger rule as the casts; every collider overlapping the sphere
            // is tested.
            Collider[] hits = Physics.OverlapSphere(position, meters, ~4, QueryTriggerInteraction.Ignore);
            foreach (Collider collider in hits)
            {
                if (IsBuiltWallCollider(collider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Puts the centre at the given height, so rays from it to a fish are horizontal.
        /// </summary>
        private Vector3 PondReferenceAtHeight(float y)
        {
            return new Vector3(transform.position.x, y, transform.position.z);
        }

        private static float HorizontalDistanceSq(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Segments shorter than 5 cm report no wall. RaycastAll returns every collider along the
        /// segment, so an object that is not a wall in front cannot hide a wall behind it.
        /// </summary>
        private static bool HasBuiltWallBetween(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.05f)
            {
                return false;
            }

            RaycastHit[] hits = Physics.RaycastAll(from, delta / distance, distance, ~4, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                if (IsBuiltWallCollider(hit.collider))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A collider counts as a wall when a Piece on it or one of its parents has a lowercase
        /// GameObject name containing one of these substrings. Terrain and colliders without a
        /// Piece never count.
        /// </summary>
        private static bool IsBuiltWallCollider(Collider collider)
        {
            if (collider == null)
            {
                return false;
            }

            Piece piece = collider.GetComponentInParent<Piece>();
            if (piece == null)
            {
                return false;
            }

            string name = piece.gameObject.name.ToLowerInvariant();
            return name.Contains("stone") || name.Contains("grausten") || name.Contains("blackmarble")
                   || name.Contains("woodwall") || name.Contains("wall_");
        }

        /// <summary>
        /// If the method is missing or the call throws, the fish is treated as not hooked.
        /// </summary>
        private static bool IsHookedByPlayer(Fish fish)
        {
            if (FishIsHookedMethod == null)
            {
                return false;
            }

            try
            {
                return (bool)FishIsHookedMethod.Invoke(fish, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the local player can harvest. It also needs access to the private area and
        /// ownership of the marker.
        /// </summary>
        internal void CollectSurplus(Player player)
        {
            if (player == null || player != Player.m_localPlayer
                || FishBreedingPlugin.ModEnabled == null || !FishBreedingPlugin.ModEnabled.Value
                || _netView == null || !_netView.IsValid())
            {
                return;
            }

            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return;
            }

            if (!_netView.IsOwner())
            {
                TellPlayer(player, "$piece_fbb_not_owner");
                return;
            }

            float pondRadius = FishBreedingPlugin.PondRadius.Value;
            float pondRadiusSq = pondRadius * pondRadius;

            // Groups fish by species as RunBreedingTick does, but also skips hooked fish.
            Dictionary<string, List<Fish>> byPrefab = new Dictionary<string, List<Fish>>(StringComparer.Ordinal);
            foreach (Fish fish in UnityEngine.Object.FindObjectsOfType<Fish>())
            {
                if (fish == null || !IsSwimming(fish) || IsHookedByPlayer(fish))
                {
                    continue;
                }
                if ((fish.transform.position - transform.position).sqrMagnitude > pondRadiusSq)
                {
                    continue;
                }
                if (!BelongsToThisPond(fish.transform.position))
                {
                    continue;
                }
                string prefab = GetVanillaFishPrefabName(fish.gameObject);
                if (prefab == null)
                {
                    continue;
                }
                if (!byPrefab.TryGetValue(prefab, out List<Fish> list))
                {
                    list = new List<Fish>();
                    byPrefab[prefab] = list;
                }
                list.Add(fish);
            }

            int picked = 0;
            bool sawUnownedSurplus = false;
            bool sawRoomBlocked = false;
            Inventory inventory = player.GetInventory();
            // Keep the first two of every species in the pond.
            foreach (KeyValuePair<string, List<Fish>> bucket in byPrefab)
            {
                // The two kept are the first two in FindObjectsOfType order; they are not chosen
                // by quality or position.
                if (bucket.Value.Count <= 2)
                {
                    continue;
                }
                for (int i = 2; i < bucket.Value.Count; i++)
                {
                    Fish fish = bucket.Value[i];
                    if (fish == null)
                    {
                        continue;
                    }
                    ZNetView fishView = fish.GetComponent<ZNetView>();
                    ItemDrop itemDrop = fish.GetComponent<ItemDrop>();
                    // Surplus fish this peer cannot pick up are counted as unowned and left in
                    // place.
                    if (fishView == null || !fishView.IsValid() || !fishView.IsOwner()
                        || itemDrop == null || itemDrop.m_itemData == null)
                    {
                        sawUnownedSurplus = true;
                        continue;
                    }
                    // Checked before picking up, so a full inventory leaves the fish swimming
                    // rather than dropping it.
                    if (!inventory.CanAddItem(itemDrop.m_itemData, 1))
                    {
                        sawRoomBlocked = true;
                        continue;
                    }
                    if (!itemDrop.CanPickup(true))
                    {
                        continue;
                    }
                    try
                    {
                        itemDrop.Pickup(player);
                        picked++;
                    }
                    catch (Exception ex)
                    {
                        FishBreedingPlugin.LogBreedingWarning("CollectSurplus pickup failed: " + ex);
                        // Stops only the current species after a failed pickup; other species are
                        // still tried.
                        break;
                    }
                }
            }

            // One main message, in order of priority: how many were collected, no room, not owner,
            // nothing extra. A partial harvest then adds the not-owner and no-room notices.
            if (picked > 0)
            {
                // The count fills the {0} placeholder in the translated text.
                TellPlayer(player, string.Format(
                    Localize("$piece_fbb_collected"), picked));
            }
            else if (sawRoomBlocked)
            {
                TellPlayer(player, "$piece_fbb_no_room");
            }
            else if (sawUnownedSurplus)
            {
                TellPlayer(player, "$piece_fbb_not_owner");
            }
            else
            {
                TellPlayer(player, "$piece_fbb_no_extra");
            }

            if (picked > 0 && sawUnownedSurplus)
            {
                TellPlayer(player, "$piece_fbb_not_owner");
            }
            if (picked > 0 && sawRoomBlocked)
            {
                TellPlayer(player, "$piece_fbb_no_room");
            }

            // Logs the number of pickups that were attempted, which is the value of picked.
            FishBreedingPlugin.LogBreedingInfo("Basket harvest: attempted native pickup of " + picked + " fish.");
        }

        private static string Localize(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }

        /// <summary>
        /// Text starting with "$" is treated as a localization token and translated; any other text
        /// is shown as it is.
        /// </summary>
        private static void TellPlayer(Player player, string tokenOrText)
        {
            string text = tokenOrText.StartsWith("$", StringComparison.Ordinal)
                ? Localize(tokenOrText)
                : tokenOrText;
            player.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Only the owner of the marker breeds, so each pond's fish are spawned by one peer. Any
        /// exception is logged, and the next 15 s tick tries again.
        /// </summary>
        private void BreedingTick()
        {
            try
            {
                if (!FishBreedingPlugin.ModEnabled.Value
                    || _netView == null || !_netView.IsValid() || !_netView.IsOwner()
                    || ZNetScene.instance == null || ZNet.instance == null)
                {
                    return;
                }

                RunBreedingTick();
            }
            catch (Exception ex)
            {
                FishBreedingPlugin.LogBreedingWarning("Breeding tick failed: " + ex);
            }
        }

        private void RunBreedingTick()
        {
            // Cooldowns are kept on the marker's ZDO under one key per species, not in this
            // component.
            ZDO zdo = _netView.GetZDO();
            if (zdo == null)
            {
                return;
            }

            float pondRadius = FishBreedingPlugin.PondRadius.Value;
            float parentDistance = FishBreedingPlugin.ParentMaxDistance.Value;
            float pondRadiusSq = pondRadius * pondRadius;
            float parentDistanceSq = parentDistance * parentDistance;

            // Count and group swimming fish by their base prefab.
            Dictionary<string, List<Fish>> byPrefab = new Dictionary<string, List<Fish>>(StringComparer.Ordinal);
            int fishCount = 0;
            foreach (Fish fish in UnityEngine.Object.FindObjectsOfType<Fish>())
            {
                if (fish == null)
                {
                    continue;
                }
                if ((fish.transform.position - transform.position).sqrMagnitude > pondRadiusSq)
                {
                    continue;
                }
                if (!BelongsToThisPond(fish.transform.position) || !IsSwimming(fish))
                {
                    continue;
                }
                string prefab = GetVanillaFishPrefabName(fish.gameObject);
                if (prefab == null)
                {
                    continue;
                }
                fishCount++;
                if (!byPrefab.TryGetValue(prefab, out List<Fish> list))
                {
                    list = new List<Fish>();
                    byPrefab[prefab] = list;
                }
                list.Add(fish);
            }

            // The cap counts every species together. Example: with a cap of 10, a pond holding 10
            // fish of any mix gets no births.
            if (fishCount >= FishBreedingPlugin.MaxFishPerPond.Value)
            {
                return; // Population cap.
            }

            long worldTime = ZNet.instance.GetTime().Ticks;
            // Ticks are 100 ns each, so 30 minutes gives 18,000,000,000 ticks.
            long intervalTicks = TimeSpan.FromMinutes(FishBreedingPlugin.BreedingMinutes.Value).Ticks;

            foreach (KeyValuePair<string, List<Fish>> bucket in byPrefab)
            {
                if (bucket.Value.Count < 2)
                {
                    continue; // Spawning requires two of a species.
                }
                Fish parentA = null, parentB = null;
                List<Fish> list = bucket.Value;
                // Takes the first pair, in list order, that is within the parent distance; the
                // outer loop stops as soon as a pair is found.
                for (int a = 0; a < list.Count && parentA == null; a++)
                {
                    for (int b = a + 1; b < list.Count; b++)
                    {
                        if ((list[a].transform.position - list[b].transform.position).sqrMagnitude
                            <= parentDistanceSq)
                        {
                            parentA = list[a];
                            parentB = list[b];
                            break;
                        }
                    }
                }
                if (parentA == null || parentB == null)
                {
                    continue; // Two of this species are in the pond, but far apart.
                }

                string cooldownKey = "FishBreeding.LastBirth." + bucket.Key;
                long last = zdo.GetLong(cooldownKey, 0L);
                // The first time a pair is seen, or when world time is earlier than the stored
                // time, the clock restarts, so the first birth waits a full interval.
                if (last <= 0L || last > worldTime)
                {
                    zdo.Set(cooldownKey, worldTime); // First sight, or clock travel backwards.
                    continue;
                }
                if (worldTime - last < intervalTicks)
                {
                    continue;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(bucket.Key);
                if (prefab == null)
                {
                    continue;
                }

                // The child appears at the midpoint between its parents, moved up to 0.25 m at
                // random on each horizontal axis.
                Vector3 midpoint = (parentA.transform.position + parentB.transform.position) * 0.5f;
                midpoint += new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), 0f, UnityEngine.Random.Range(-0.25f, 0.25f));

                GameObject child = UnityEngine.Object.Instantiate(prefab, midpoint, Quaternion.identity);
                if (child == null)
                {
                    continue;
                }

                int quality = RollVanillaFishQuality(bucket.Key);
                ItemDrop childItem = child.GetComponent<ItemDrop>();
                if (childItem != null)
                {
                    childItem.SetQuality(quality);
                }
                else
                {
                    FishBreedingPlugin.LogBreedingWarning("New fish " + bucket.Key + " has no ItemDrop; quality could not be set.");
                }
                // The cooldown restarts only after a child has actually been spawned.
                zdo.Set(cooldownKey, worldTime);
                FishBreedingPlugin.LogBreedingInfo("New " + bucket.Key + " (quality " + quality + ") spawned in marked pond at " + midpoint);
                // At most one birth per marker per tick, even when several species are ready; the
                // rest wait for later ticks.
                return;
            }
        }

        /// <summary>
        /// Fish4_cave always gets quality 1. Any other species starts at 1 and keeps gaining a
        /// level, up to 5, while each roll succeeds: 0.15 for Fish10 and Fish11, 0.2 for the rest.
        /// Example at 0.2: quality 2 or higher has a 20% chance, 3 or higher 4%, and 5 has 0.16%.
        /// </summary>
        private static int RollVanillaFishQuality(string species)
        {
            if (species == "Fish4_cave")
            {
                return 1;
            }
            float upgradeChance = species == "Fish10" || species == "Fish11" ? 0.15f : 0.2f;
            int quality = 1;
            while (quality < 5 && UnityEngine.Random.value < upgradeChance)
            {
                quality++;
            }
            return quality;
        }

        /// <summary>
        /// True when no other pond marker within pond radius is closer to this fish than we are.
        /// </summary>
        private bool BelongsToThisPond(Vector3 fishPosition)
        {
            // Uses full 3D distance, unlike the horizontal prefilter in containment. Another
            // marker wins only if the fish is within the radius of it and strictly closer to it.
            // On an exact tie, both markers claim the fish. Example: with a radius of 10, a fish 4
            // m from this marker and 3 m from another belongs to the other.
            float mySq = (fishPosition - transform.position).sqrMagnitude;
            float pondRadius = FishBreedingPlugin.PondRadius.Value;
            float pondRadiusSq = pondRadius * pondRadius;
            foreach (FishPondMarker other in ActivePonds)
            {
                if (other == null || other == this)
                {
                    continue;
                }
                float otherSq = (fishPosition - other.transform.position).sqrMagnitude;
                if (otherSq < pondRadiusSq && otherSq < mySq)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool IsSwimming(Fish fish)
        {
            // Without the method swimming cannot be verified, so nothing counts as swimming.
            if (IsOutOfWaterMethod == null)
            {
                if (!_warnedWaterCheck)
                {
                    FishBreedingPlugin.LogBreedingWarning("Fish.IsOutOfWater not available in this Valheim version; breeding is disabled for safety until the mod is updated.");
                    _warnedWaterCheck = true;
                }
                return false;
            }

            try
            {
                // Any failure of the call counts as not swimming, so that fish is skipped.
                return !(bool)IsOutOfWaterMethod.Invoke(fish, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the vanilla fish prefab name (Fish1-Fish12 or Fish4_cave), or null for
        /// anything else.
        /// </summary>
        private static string GetVanillaFishPrefabName(GameObject fishObject)
        {
            // Example: "Fish3(Clone)" becomes "Fish3"; "Fish4_cave(Clone)" becomes "Fish4_cave";
            // "Fish13" and "FishingRod" return null.
            string rawName = fishObject.name;
            int cloneIndex = rawName.IndexOf("(Clone)", StringComparison.Ordinal);
            if (cloneIndex >= 0)
            {
                rawName = rawName.Substring(0, cloneIndex);
            }
            rawName = rawName.Trim();

            if (rawName == "Fish4_cave")
            {
                return rawName;
            }
            if (!rawName.StartsWith("Fish", StringComparison.Ordinal))
            {
                return null;
            }
            string suffix = rawName.Substring(4);
            if (int.TryParse(suffix, out int number) && number >= 1 && number <= 12)
            {
                return rawName;
            }
            return null;
        }

        /// <summary>
        /// Containment state for one fish: the fish itself, its last safe checkpoint, and when it
        /// was last teleported.
        /// </summary>
        private sealed class FishInsideRecord
        {
            internal Fish Fish;
            internal Vector3 LastSafePosition;
            /// <summary>
            /// Starts far in the past so a fish's first rescue passes the cooldown check at once.
            /// </summary>
            internal float LastRescueTime = -100f;
        }
    }
}
