/*
 * Applies an explosion at a point. One sphere overlap gathers colliders, and each gets a falloff
 * from its nearest bounds point, reduced when cover blocks it. The hits are grouped per damage
 * receiver, so each NPC, player health, enemy, destructible or generic receiver is struck once
 * with its strongest hit. Damage is then dealt per group, with an outright kill near the center
 * when the profile allows it, and each non-kinematic rigidbody touched is pushed. Bodies of NPC
 * muscles also get a second push queued in LatePushes, which Tick applies once it is due.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using Attack = Il2CppSLZ.Marrow.Combat.Attack;

namespace RadioStrike
{
    /// <summary>
    /// Explosion damage and push: everything in the radius is hurt with linear falloff,
    /// reduced when cover stands between the blast and the target, and rigidbodies are
    /// thrown outward (ragdolls get a second, delayed push).
    /// </summary>
    static class Blast
    {
        /// <summary>
        /// Layer mask that the cover linecast tests against.
        /// </summary>
        const int CoverMask = 65;
        /// <summary>
        /// A covered target keeps 30% of its falloff.
        /// </summary>
        const float CoverFactor = 0.3f;

        struct Hit<T>
        {
            public T Target;
            public Collider Col;
            /// <summary>
            /// Falloff already includes any cover reduction, and it both scales the damage and
            /// decides the kill zone.
            /// </summary>
            public float Falloff;
            public Vector3 Point;
        }

        struct Push
        {
            public Rigidbody Rb;
            public float Power;
            public Vector3 Center;
            public float Radius;
            public float Due;
        }

        /// <summary>
        /// Holds the delayed pushes waiting for Tick; Clear empties them without applying them.
        /// </summary>
        static readonly List<Push> LatePushes = new List<Push>();

        public static void Clear() => LatePushes.Clear();

        public static void Tick()
        {
            float now = Time.time;
            for (int i = LatePushes.Count - 1; i >= 0; i--)
            {
                var p = LatePushes[i];
                if (now < p.Due) continue;
                LatePushes.RemoveAt(i);
                try
                {
                    // The body may have been destroyed or made kinematic during the delay, so it
                    // is checked again, and any failure just drops that push.
                    if (p.Rb != null && !p.Rb.isKinematic)
                        p.Rb.AddExplosionForce(p.Power, p.Center, p.Radius, 1.2f, ForceMode.VelocityChange);
                }
                catch { }
            }
        }

        public static void Explode(Vector3 center, StrikeProfile profile, StrikeParams P)
        {
            // Multipliers from P scale the profile. The radius multiplier is floored at 0.1 so the
            // falloff division never sees zero, and damage and force can't go negative.
            float radius = profile.Radius * Mathf.Max(0.1f, P.Radius);
            float damage = profile.Damage * Mathf.Max(0f, P.Damage);
            float force  = profile.Force  * Mathf.Max(0f, P.Force);

            Transform playerRoot = null;
            try
            {
                playerRoot = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null;
            }
            catch { }

            // Each map is keyed by the instance id of whatever owns the health, so a body touched
            // by many colliders is hit once, with its strongest entry.
            var npcs         = new Dictionary<int, Hit<MuscleCollisionBroadcaster>>();
            var players      = new Dictionary<int, Hit<PlayerDamageReceiver>>();
            var enemies      = new Dictionary<int, Hit<EnemyDamageReceiver>>();
            var destructibles = new Dictionary<int, Hit<ObjectDestructible>>();
            var generics     = new Dictionary<int, Hit<GenericAttackReceiver>>();
            var bodies       = new Dictionary<int, (Rigidbody Rb, bool IsPlayer, bool IsNpc)>();

            Il2CppReferenceArray<Collider> cols =
                Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Ignore);
            Vector3 eye = center + Vector3.up * 0.4f;

            foreach (var col in cols)
            {
                if (col == null) continue;
                // Falloff is linear in the distance to the collider's bounds. With radius 10 and a
                // nearest point 4 m away it is 0.6, or 0.18 behind cover, and a center inside the
                // bounds gives 1.
                Vector3 closest = col.bounds.ClosestPoint(center);
                float dist = Vector3.Distance(center, closest);
                float falloff = 1f - dist / radius;
                if (falloff <= 0f) continue;

                // cover between the blast and the target soaks most of it
                float f = falloff;
                // The linecast starts 0.4 m above the center and only runs beyond 0.5 m. It counts
                // as cover only if it hits some other collider at least 0.25 m before the target
                // point.
                if (dist > 0.5f && Physics.Linecast(eye, closest, out RaycastHit hit, CoverMask, QueryTriggerInteraction.Ignore)
                    && hit.collider != col && hit.distance + 0.25f < Vector3.Distance(eye, closest))
                    f *= CoverFactor;

                bool isPlayer = playerRoot != null && col.transform.IsChildOf(playerRoot);

                var muscle = col.GetComponent<MuscleCollisionBroadcaster>();
                // All muscles of one ragdoll share the id of its puppet master.
                if (muscle != null && muscle.puppetMaster != null)
                    Keep(npcs, muscle.puppetMaster.GetInstanceID(), muscle, col, f, closest);

                if (isPlayer)
                {
                    var pdr = col.GetComponent<PlayerDamageReceiver>();
                    if (pdr != null)
                        Keep(players, pdr.health != null ? pdr.health.GetInstanceID() : pdr.GetInstanceID(), pdr, col, f, closest);
                }
                else
                {
                    // Enemy, destructible and generic receivers are only looked for on colliders
                    // outside the player rig.
                    var edr = col.GetComponent<EnemyDamageReceiver>();
                    if (edr != null)
                        Keep(enemies, edr.e_health != null ? edr.e_health.GetInstanceID() : edr.GetInstanceID(), edr, col, f, closest);

                    var od = col.GetComponentInParent<ObjectDestructible>();
                    if (od != null)
                        Keep(destructibles, od.GetInstanceID(), od, col, f, closest);

                    var gar = col.GetComponentInParent<GenericAttackReceiver>();
                    if (gar != null)
                        Keep(generics, gar.GetInstanceID(), gar, col, f, closest);
                }

                var rb = col.attachedRigidbody;
                if (rb != null && !rb.isKinematic)
                {
                    int id = rb.GetInstanceID();
                    // The first collider seen for a rigidbody fixes its player and NPC flags.
                    if (!bodies.ContainsKey(id))
                        bodies[id] = (rb, isPlayer, muscle != null);
                }
            }

            int killed = 0, hurt = 0;

            foreach (var h in npcs.Values)
            {
                try
                {
                    var brain = h.Col.GetComponentInParent<AIBrain>();
                    // Dead NPCs are skipped. The health's muscle-indexed TakeDamage is used when
                    // the brain exposes a health, and otherwise the broadcaster receives the
                    // attack.
                    if (brain == null || brain.isDead) continue;
                    var health = brain.behaviour != null ? brain.behaviour.health : null;
                    var attack = MakeAttack(center, h.Point, h.Col, damage * h.Falloff);
                    if (health != null) health.TakeDamage(h.Target.muscleIndex, attack);
                    else h.Target.ReceiveAttack(attack);
                    hurt++;

                    // The kill zone holds when falloff ≥ 1 − KillZone. With KillZone 0.25 and no
                    // cover, the target must lie within a quarter of the radius, while covered
                    // targets need a KillZone of at least 0.7. isDead is checked again so that an
                    // NPC already killed by the damage isn't counted twice.
                    if (profile.KillZone > 0f && h.Falloff >= 1f - profile.KillZone && health != null && !brain.isDead)
                    {
                        health.Kill();
                        killed++;
                    }
                }
                catch (System.Exception ex)
                {
                    Debug("NPC damage failed: " + ex.Message);
                }
            }

            foreach (var h in enemies.Values)
            {
                try
                {
                    h.Target.ReceiveAttack(MakeAttack(center, h.Point, h.Col, damage * h.Falloff));
                    hurt++;
                }
                catch (System.Exception ex)
                {
                    Debug("Enemy damage failed: " + ex.Message);
                }
            }

            foreach (var h in destructibles.Values)
            {
                try
                {
                    h.Target.TakeDamage((h.Point - center).normalized, damage * h.Falloff, false, AttackType.Blunt);
                }
                catch (System.Exception ex)
                {
                    Debug("Destructible damage failed: " + ex.Message);
                }
            }

            foreach (var h in generics.Values)
            {
                try
                {
                    h.Target.ReceiveAttack(MakeAttack(center, h.Point, h.Col, damage * h.Falloff));
                }
                catch (System.Exception ex)
                {
                    Debug("Generic receiver failed: " + ex.Message);
                }
            }

            foreach (var h in players.Values)
            {
                try
                {
                    h.Target.ReceiveAttack(MakeAttack(center, h.Point, h.Col, damage * h.Falloff));
                    // Players inside the kill zone also take 9999 on their health after the
                    // attack.
                    if (profile.KillZone > 0f && h.Falloff >= 1f - profile.KillZone && h.Target.health != null)
                        h.Target.health.TAKEDAMAGE(9999f);
                }
                catch (System.Exception ex)
                {
                    Debug("Player damage failed: " + ex.Message);
                }
            }

            float now = Time.time;
            foreach (var b in bodies.Values)
            {
                // The player's rig is pushed at 45% of the force.
                float power = b.IsPlayer ? force * 0.45f : force;
                try
                {
                    b.Rb.AddExplosionForce(power, center, radius, 1.2f, ForceMode.VelocityChange);
                }
                catch { }
                // ragdolls get a second push once their muscles have let go
                if (b.IsNpc)
                    LatePushes.Add(new Push { Rb = b.Rb, Power = power * 0.6f, Center = center, Radius = radius, Due = now + 0.08f });
            }

            Debug($"Blast at {center}: r={radius:0.0} colliders={cols.Length} npcs={npcs.Count} hurt={hurt} killed={killed} bodies={bodies.Count}");
        }

        /// <summary>Keeps the strongest hit per target.</summary>
        static void Keep<T>(Dictionary<int, Hit<T>> map, int key, T target, Collider col, float falloff, Vector3 point)
        {
            // A later collider replaces the stored hit only when its falloff is strictly larger.
            if (map.TryGetValue(key, out var old) && old.Falloff >= falloff) return;
            map[key] = new Hit<T> { Target = target, Col = col, Falloff = falloff, Point = point };
        }

        static Attack MakeAttack(Vector3 center, Vector3 point, Collider col, float dmg)
        {
            Vector3 dir = point - center;
            // When the hit point equals the center, as it does when the center lies inside the
            // collider's bounds, the direction falls back to straight up so normalizing never
            // meets a zero vector.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.up;
            dir.Normalize();
            return new Attack
            {
                damage     = dmg,
                origin     = center,
                direction  = dir,
                normal     = -dir,
                collider   = col,
                attackType = AttackType.Blunt,
                backFacing = false
            };
        }

        static void Debug(string msg)
        {
            // Messages are logged only while the debug setting is on.
            if (Settings.DebugLogging.Value) Main.Log.Msg(msg);
        }
    }
}
