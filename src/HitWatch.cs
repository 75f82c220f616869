/*
 * Turns game hazards and thrown objects into hit reports for dummies. Harmony postfixes on
 * HurtCollider enable and disable keep a set of live hazard zones. Scan takes one dummy and
 * filters that set in stages: by which side the dummy stands for, by per-zone cooldown, by a cheap
 * bounds test and then by a physics overlap. Zones that pass it send a HitInfo, built from the
 * zone's own damage fields, to Dummy.Report. A second postfix on the grab-object impact detector
 * reads its private fields through reflection, grades the impact and reports it for Dummy.Target.
 * Both paths keep cooldown tables that are emptied outright once they grow too large.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TargetDummy
{
    /// <summary>
    /// Watches for anything about to damage a dummy: the game's periodic Hurt/Push zones and any
    /// impact of a grabbed object. Only active zones are tested.
    /// </summary>
    [HarmonyPatch]
    internal static class HitWatch
    {
        /// <summary>
        /// Zones currently enabled. The two postfixes below keep this set, and Scan's seeding tops
        /// it up; destroyed zones are pruned lazily during Scan.
        /// </summary>
        static readonly HashSet<HurtCollider> active = new HashSet<HurtCollider>();
        /// <summary>
        /// Reused copy of active, so Scan can remove entries from the set while walking it without
        /// breaking the enumerator.
        /// </summary>
        static readonly List<HurtCollider> scratch = new List<HurtCollider>();
        /// <summary>
        /// Shared result buffer for the non-allocating overlap queries in Touches; only the first
        /// 64 colliders of a query are seen.
        /// </summary>
        static readonly Collider[] overlap = new Collider[64];
        /// <summary>
        /// Frame of the last full scene search; -1 means Scan has not seeded yet.
        /// </summary>
        static int primedFrame = -1;

        /// <summary>
        /// A zone that switches on again loses its recorded cooldown on every dummy, so a one-shot
        /// zone (stored as float.MaxValue) can hit again after each re-enable.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(HurtCollider), "OnEnable")]
        static void HurtEnabled(HurtCollider __instance)
        {
            active.Add(__instance);
            foreach (var dummy in Dummy.All) dummy.NextHit.Remove(__instance);
        }

        /// <summary>
        /// Disabled zones leave the set but keep their NextHit entries until they are enabled
        /// again.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(HurtCollider), "OnDisable")]
        static void HurtDisabled(HurtCollider __instance) => active.Remove(__instance);

        /// <summary>
        /// Seeding reruns when the set has stayed empty for over 600 frames since the last search:
        /// seeded at frame 100 and still empty, the next search runs at frame 701.
        /// </summary>
        internal static void Scan(Dummy dummy)
        {
            // Seed with anything already alive, in case a scene loaded with zones enabled.
            if (primedFrame < 0 || (active.Count == 0 && Time.frameCount - primedFrame > 600))
            {
                foreach (var h in Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None))
                    if (h.isActiveAndEnabled) active.Add(h);
                primedFrame = Time.frameCount;
            }
            // With no zones there is nothing to test, and the scratch copy is skipped.
            if (active.Count == 0) return;

            var bounds = dummy.WorldBounds;
            // Expand grows the size by 0.5 on each axis, a quarter unit of margin per side, so a
            // zone just grazing the dummy still passes the cheap test.
            bounds.Expand(0.5f);
            scratch.Clear();
            scratch.AddRange(active);
            foreach (var h in scratch)
            {
                // Unity's null check is true for destroyed zones, which are dropped from the set
                // here; the scratch copy makes this removal legal mid-loop.
                if (h == null) { active.Remove(h); continue; }
                if (!h.isActiveAndEnabled) continue;
                // Ally dummies: only hazards allowed to harm the player count. Others: player or enemy zones.
                bool mine = dummy.IsAlly ? h.playerLogic : h.enemyLogic || h.physLogic;
                if (!mine) continue;
                // An ally dummy ignores clearly harmless zones (sludge, trip wires).
                if (dummy.IsAlly && h.playerDamage <= 0 && !h.playerKill
                    && h.playerHitForce <= 0f && h.playerTumbleForce <= 0f) continue;
                // NextHit maps a zone to the earliest time it may hit this dummy again.
                if (dummy.NextHit.TryGetValue(h, out float until) && Time.time < until) continue;
                var collider = h.GetComponent<Collider>();
                if (collider == null) continue;
                // The cheap cube-against-box rejection runs first; only zones that pass it pay for
                // the physics overlap in Touches.
                if (!ShapeBounds(collider).Intersects(bounds)) continue;
                if (!Touches(collider, dummy)) continue;
                // The cooldown comes from the same side that FromHurtCollider reads: player fields
                // for allies, enemy fields when enemyLogic is set, otherwise physics.
                float cooldown = dummy.IsAlly ? h.playerDamageCooldown
                    : h.enemyLogic ? h.enemyDamageCooldown : h.physDamageCooldown;
                // Once more than 512 zones are tracked the whole table is emptied, which also
                // lifts every pending cooldown on this dummy.
                if (dummy.NextHit.Count > 512) dummy.NextHit.Clear();
                // A cooldown of zero or less stores float.MaxValue, so that zone hits once and
                // then waits until HurtEnabled clears it.
                dummy.NextHit[h] = cooldown > 0f ? Time.time + cooldown : float.MaxValue;
                var info = FromHurtCollider(h, collider, dummy);
                if (Settings.DebugLog.Value)
                    Plugin.Log.LogInfo($"{dummy.name}: hit by '{h.name}' ({info.Type}, damage {info.Damage}, knockback {info.Knockback:0.#}).");
                dummy.Report(info);
            }
        }

        // A cube around the zone's collider shape that holds it whatever its rotation.
        static Bounds ShapeBounds(Collider zone)
        {
            // A box uses its local diagonal times the largest absolute axis scale as the cube
            // side: size (1,2,2) has diagonal 3, so at scale (2,1,1) the cube is 6 wide. Spheres
            // use the scaled diameter, capsules the larger of height and diameter, and anything
            // else Unity's world bounds.
            var t = zone.transform;
            var ls = t.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
            if (zone is BoxCollider b) return new Bounds(t.TransformPoint(b.center), Vector3.one * (b.size.magnitude * scale));
            if (zone is SphereCollider s) return new Bounds(t.TransformPoint(s.center), Vector3.one * (s.radius * 2f * scale));
            if (zone is CapsuleCollider c) return new Bounds(t.TransformPoint(c.center), Vector3.one * (Mathf.Max(c.height, c.radius * 2f) * scale));
            return zone.bounds;
        }

        /// <summary>
        /// Repeats the zone's real shape as a physics query on layer mask 1 (layer 0 only),
        /// ignoring triggers, and returns true if any collider found belongs to the dummy.
        /// </summary>
        static bool Touches(Collider zone, Dummy dummy)
        {
            var t = zone.transform;
            int n;
            if (zone is BoxCollider b)
            {
                var half = Vector3.Scale(b.size, t.lossyScale) * 0.5f;
                // Half extents follow the scale per axis; Abs keeps mirrored (negative) scales
                // valid for the query.
                half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
                n = Physics.OverlapBoxNonAlloc(t.TransformPoint(b.center), half, overlap,
                    t.rotation, 1, QueryTriggerInteraction.Ignore);
            }
            else if (zone is SphereCollider s)
            {
                var ls = t.lossyScale;
                // A sphere takes its largest axis scale, so a squashed sphere is tested as the
                // sphere that encloses it.
                float radius = s.radius * Mathf.Max(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z));
                n = Physics.OverlapSphereNonAlloc(t.TransformPoint(s.center), radius, overlap, 1, QueryTriggerInteraction.Ignore);
            }
            else
            {
                // Other collider types fall back to their axis-aligned world bounds, so their
                // rotation is not followed.
                var bounds = zone.bounds;
                n = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, overlap, Quaternion.identity,
                    1, QueryTriggerInteraction.Ignore);
            }
            for (int i = 0; i < n; i++)
                if (dummy.Owns(overlap[i])) return true;
            return false;
        }

        // Copies what the zone would apply: the player fields for an ally dummy, the enemy
        // fields for zones that test enemies, otherwise a physics push.
        static HitInfo FromHurtCollider(HurtCollider h, Collider zone, Dummy dummy)
        {
            // The zone's shape center stands in for where the hit comes from; the direction points
            // from it to the dummy's nearest point.
            var position = ShapeBounds(zone).center;
            var point = dummy.ClosestPoint(position);
            var direction = point - position;
            // Closer than 0.01 units (0.0001 squared), the direction is unreliable, so the zone's
            // forward axis is used instead.
            if (direction.sqrMagnitude < 0.0001f) direction = h.transform.forward;

            var info = new HitInfo { Point = point, Direction = direction.normalized };
            if (dummy.IsAlly)
            {
                info.Type = HitInfo.Kind.Hurt;
                info.Damage = h.playerDamage;
                info.Kill = h.playerKill;
                info.Knockback = h.playerHitForce;
                info.Torque = h.playerTumbleForce;
                info.Stun = h.playerStunTime;
                info.Freeze = h.playerTumbleTime;
            }
            else if (h.enemyLogic)
            {
                info.Type = HitInfo.Kind.Hurt;
                info.Damage = h.enemyDamage;
                info.Kill = h.enemyKill;
                info.Knockback = h.enemyHitForce;
                info.Torque = h.enemyHitTorque;
                // Stun time counts only when the zone's enemyStun flag is on.
                info.Stun = h.enemyStun ? h.enemyStunTime : 0f;
                info.Freeze = h.enemyFreezeTime;
            }
            else
            {
                // Physics-only zones carry force and torque but no damage, kill, stun or freeze.
                info.Type = HitInfo.Kind.Push;
                info.Knockback = h.physHitForce;
                info.Torque = h.physHitTorque;
            }
            return info;
        }

        // --- objects ---

        static readonly FieldInfo RbField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "rb");
        /// <summary>
        /// These private detector fields are read through reflection; a field that cannot be found
        /// stays null and is treated as absent below.
        /// </summary>
        static readonly FieldInfo BreakForceField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "breakForce");
        static readonly FieldInfo Level1Field = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactLevel1");
        static readonly FieldInfo Level2Field = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactLevel2");
        static readonly FieldInfo Level3Field = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactLevel3");
        static readonly FieldInfo VelocityField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "previousPreviousVelocityRaw");
        static readonly FieldInfo ImpactForceField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "impactForce");
        static readonly FieldInfo InCartField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "inCart");

        /// <summary>
        /// A missing field reads as 0, so a missing impact threshold is exceeded by any positive
        /// breakForce.
        /// </summary>
        static float ReadFloat(FieldInfo f, object o) => f == null ? 0f : (float)f.GetValue(o);

        // Each object backs off on its own after touching the dummy.
        static readonly Dictionary<PhysGrabObjectImpactDetector, float> impactCooldown
            = new Dictionary<PhysGrabObjectImpactDetector, float>();

        // Runs after PhysGrabObjectImpactDetector.OnCollisionStay and reports impacts on the dummy.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
        static void ObjectImpact(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            // The whole check is wrapped, so a failed cast or reflection read is logged at debug
            // level instead of escaping from the patched collision callback.
            try
            {
                // Only the single Dummy.Target is checked, and only when the touched collider
                // belongs to it.
                var dummy = Dummy.Target;
                // Only the host checks impacts; Dummy.Report decides what to do with the result.
                if (dummy == null || collision == null || !dummy.Owns(collision.collider)) return;
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
                // Objects in a cart never count; when the field is missing this check is skipped.
                if (InCartField != null && (bool)InCartField.GetValue(__instance)) return;
                if (impactCooldown.TryGetValue(__instance, out float cooldown) && Time.time < cooldown) return;

                // A missing velocity field gives zero speed, which the speed gate below rejects.
                var velocity = VelocityField != null ? (Vector3)VelocityField.GetValue(__instance) : Vector3.zero;
                float speed = velocity.magnitude;
                if (speed <= 2f) return;

                var rb = RbField?.GetValue(__instance) as Rigidbody;
                float mass = rb != null ? rb.mass : 1f;
                float breakForce = ReadFloat(BreakForceField, __instance);
                // Thresholds scale with mass, never by less than 1, and the level is the highest
                // one whose threshold breakForce exceeds. Example: with mass 3, breakForce 100 and
                // thresholds 20, 30 and 50, the limits become 60, 90 and 150, giving level 2.
                float massRatio = Mathf.Max(mass, 1f);
                int level = breakForce > ReadFloat(Level3Field, __instance) * massRatio ? 3
                    : breakForce > ReadFloat(Level2Field, __instance) * massRatio ? 2
                    : breakForce > ReadFloat(Level1Field, __instance) * massRatio ? 1 : 0;
                float impactForce = ReadFloat(ImpactForceField, __instance);
                // A level 0 bump still passes when impactForce exceeds 20, and it then reports
                // zero damage.
                if (level == 0 && impactForce <= 20f) return;

                // Continuing the example: 10 × 2 × 3 × 0.5 = 30 before the robe scaling.
                int damage = Mathf.RoundToInt(10 * level * mass * 0.5f);
                // Objects only deal damage when the robe's object hurt is on, scaled by its multiplier.
                damage = BorrowedModel.RobeObjectHurt ? Mathf.RoundToInt(damage * BorrowedModel.RobeObjectHurtMultiplier) : 0;

                // Even a harmless collision backs the object off for half a second.
                impactCooldown[__instance] = Time.time + 0.5f;
                // Past 256 tracked objects the table is emptied, dropping every pending object
                // cooldown.
                if (impactCooldown.Count > 256) impactCooldown.Clear();

                // Uses the first contact point when the collision has one, otherwise the dummy's
                // point closest to the object.
                var point = collision.contactCount > 0 ? collision.GetContact(0).point
                    : dummy.ClosestPoint(__instance.transform.position);

                dummy.Report(new HitInfo
                {
                    Type = HitInfo.Kind.Impact,
                    Point = point,
                    Direction = velocity.normalized,
                    Damage = damage,
                    ImpactForce = impactForce,
                    Speed = speed
                });
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("Impact check failed: " + e.Message);
            }
        }
    }
}
