/*
 * Runs an ambient air war around the player from one per-frame Tick. Each frame it removes jets
 * whose toggles are off, tops up a dogfight roster, now and then sends transit jets and helicopter
 * flyovers past, and steps every plane through flight, weapons, pose, trail recording and audio.
 * All state is static and shared: one Planes list holds live fighters, transit jets, falling kills
 * and debris cubes (team -1), beside lists of guns, tracers, rockets, bombs, flares, pending hits,
 * burning wrecks and fading sounds. TickShared advances the shared effects even when the feature
 * is off, so projectiles already in flight play out. Patrol anchors and attack spots are stored as
 * offsets from the player, so the fight follows the player, and Clear tears everything down at
 * once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace RadioStrike
{
    // Air-to-air ambience: fighters duel above the map — pursuit, pull-lead
    // turns, gun bursts with tracers, missiles dodged with jinks and flares,
    // fiery crashes — plus ground-attack runs, low passes and transit jets
    // crossing overhead. They patrol around you.
    internal static class AirBattle
    {
        /// <summary>
        /// Materials created on first use: flares in PopFlares, debris in Debris and bombs in
        /// DropBomb. Each is built once, then shared by every object of that kind.
        /// </summary>
        private static Material _flareMat, _wreckMat, _bombMat;
        /// <summary>
        /// Game-time deadlines for the next roster check, helicopter flyover and transit jet. They
        /// start at zero, so each fires on the first Tick where its setting is on; Clear pushes
        /// only _nextHeli 20 s ahead.
        /// </summary>
        private static float _nextSpawnCheck, _nextHeli, _nextOverhead;
        /// <summary>
        /// Primitive meshes borrowed once by EnsureMeshes and shared by tracers, rocket and bomb
        /// bodies, muzzle flashes, motor flames and flares.
        /// </summary>
        private static Mesh _tracerMesh, _rocketMesh, _sphereMesh;
        private static Material _tracerMat, _rocketMat, _flashMat;

        /// <summary>
        /// Master switch, read live from settings each frame. When it is false, Tick drops every
        /// plane but keeps advancing the shared effects.
        /// </summary>
        public static bool Running => Settings.AirBattle.Value;

        /// <summary>
        /// Per-frame entry point; nothing happens without a player head. Order matters: toggled-off
        /// jets are culled before the roster is counted, spawns come before the update loop so new
        /// jets move in the same frame, and TickShared runs last so guns and missiles started this
        /// frame get their first step.
        /// </summary>
        public static void Tick()
        {
            Transform head = BoneLib.Player.Head;
            if (head == null) return;
            // The step is capped at 0.05 s, so one long frame moves a jet by at most 0.05 s of
            // flight (10-11 m at 200-220 m/s).
            float now = Time.time, dt = Mathf.Min(Time.deltaTime, 0.05f);
            Vector3 you = head.position;
            // With the feature off, every plane is removed with no extra trail linger and the list
            // is emptied. TickShared still runs, so tracers, bombs, rockets, flares and wreck
            // fires already in flight finish.
            if (!Running)
            {
                if (Planes.Count > 0) { foreach (Plane p in Planes) Remove(p, 0); Planes.Clear(); }
                TickShared(you, now, dt);
                return;
            }
            // Jets whose toggle is now off go away
            if (!Settings.Dogfights.Value || !Settings.JetsOverYou.Value)
                for (int k = Planes.Count - 1; k >= 0; k--)
                {
                    Plane p = Planes[k];
                    // Debris cubes (team -1) are never culled here. A transit jet goes only with
                    // its own toggle, a dogfighter only with the dogfight toggle, and the backward
                    // loop keeps RemoveAt from skipping entries.
                    if (p.Team >= 0 && ((p.Transit && !Settings.JetsOverYou.Value) || (!p.Transit && !Settings.Dogfights.Value)))
                    { Remove(p, 0); Planes.RemoveAt(k); }
                }
            if (!Settings.HeliFlyovers.Value) Heli.Clear();

            // Keep the dogfight roster topped up
            if (Settings.Dogfights.Value && now >= _nextSpawnCheck)
            {
                _nextSpawnCheck = now + 1.5f;
                // The roster check runs every 1.5 s and counts live non-transit fighters per team:
                // r counts team 0, b counts team 1. Two or more short of Perf.Dogfighters brings a
                // fresh pair. One short brings a single jet for the smaller side, team 0 on a tie.
                // Example: a target of 6 with 5 live, r = 3 and b = 2, spawns a team 1 jet.
                int fighters = 0, b = 0, r = 0;
                foreach (Plane p in Planes) if (!p.Dead && p.Team >= 0 && !p.Transit) { fighters++; if (p.Team == 0) r++; else b++; }
                int want = Perf.Dogfighters;
                if (fighters <= want - 2) SpawnPair(you);
                else if (fighters < want) SpawnSingle(you, r > b ? 1 : 0);
            }
            if (Settings.JetsOverYou.Value && now >= _nextOverhead)
            {
                // The next transit check comes in 8-18 s scaled by Perf.OverheadGap. A spawn is
                // skipped once the live transit count reaches Perf.MaxOverhead, though one spawn
                // can add up to three jets.
                _nextOverhead = now + UnityEngine.Random.Range(8f, 18f) * Perf.OverheadGap;
                int n = 0;
                foreach (Plane p in Planes) if (p.Transit && !p.Dead) n++;
                if (n < Perf.MaxOverhead) SpawnOverhead(you);
            }
            if (Settings.HeliFlyovers.Value && now >= _nextHeli)
            {
                // Helicopter flyovers come every 45-110 s, scaled by Perf.HeliGap.
                _nextHeli = now + UnityEngine.Random.Range(45f, 110f) * Perf.HeliGap;
                Heli.Flyover(you);
            }

            // The loop walks backwards so removals by index stay valid. Debris cubes that Fall
            // appends during the loop land past the current index and are first stepped next
            // frame. A live jet goes through flight, removal if its transit is done, weapons, pose
            // (which reads the LastVel set by flight), a trail sample, loudness, its audio update
            // and flyby scheduling.
            for (int i = Planes.Count - 1; i >= 0; i--)
            {
                Plane p = Planes[i];
                try
                {
                    // Dead planes only fall. Once Fall reports the crash or mid-air blast is over,
                    // the plane is removed with 6 s of extra trail linger.
                    if (p.Dead) { if (Fall(p, you, now, dt)) { Remove(p, 6f); Planes.RemoveAt(i); } continue; }
                    Fly(p, you, now, dt);
                    // Transit jets set Gone in Overhead and are removed with 4 s of extra trail
                    // linger.
                    if (p.Gone) { Remove(p, 4f); Planes.RemoveAt(i); continue; }
                    Weapons(p, you, now);
                    Pose(p, now, dt);
                    Record(p, now);
                    Loudness(p, you);
                    p.Air?.Update(now);
                    Flyby(p, you, now);
                }
                catch (Exception ex)
                {
                    // An exception in one plane's step drops only that plane, so the rest of the
                    // battle carries on. The message is logged only when debug logging is on.
                    if (Settings.DebugLogging.Value) Main.Log.Warning("Air battle: " + ex.Message);
                    Remove(p, 0); Planes.RemoveAt(i);
                }
            }
            TickShared(you, now, dt);
        }

        /// <summary>
        /// Effect systems that run apart from the plane loop, stepped once per frame in this order.
        /// Pending gun hits are resolved inside TickGuns before new rounds fire.
        /// </summary>
        private static void TickShared(Vector3 you, float now, float dt)
        {
            TickGuns(now); TickTracers(now, dt); TickBombs(you, dt); TickRockets(you, now, dt); Boom.Tick(); Heli.Tick(); BattleAudio.Tick(); TickFlares(now, dt); TickBurning(now); TickFading(now); Chute.Tick(you);
        }

        // Anchor point whose nearest active plane is as far away as possible,
        // 320-780 m out from the player.
        private static Vector3 NewAnchor()
        {
            // Best of 12 samples. Each candidate is a random bearing at 320-780 m, scored by its
            // distance to the nearest anchor of any live non-debris plane. Transit jets carry a
            // zero anchor, so they count as an anchor at the player. With no planes every score is
            // 5000 and the strict comparison keeps the first candidate. Any score beats -1, so the
            // forward fallback is replaced on the first try.
            Vector3 best = Vector3.forward * 800f;
            float bestGap = -1f;
            for (int tries = 0; tries < 12; tries++)
            {
                Vector3 c = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(320f, 780f);
                float gap = 5000f;
                foreach (Plane q in Planes)
                {
                    if (q.Dead || q.Team < 0) continue;
                    gap = Mathf.Min(gap, (q.AnchorOff - c).magnitude);
                }
                if (gap > bestGap) { bestGap = gap; best = c; }
            }
            return best;
        }

        // Two jets of opposite sides, one trailing the other, coming in from
        // 1-1.5 km out toward a spot around the player — usually high up,
        // sometimes a low knife fight.
        private static void SpawnPair(Vector3 you)
        {
            Vector3 anchor = NewAnchor();
            // Knife fights (30%) start 70-140 m above the player instead of 230-460 m. They pass
            // the Low flag to Spawn, which gives them the lower height band.
            bool knife = UnityEngine.Random.value < 0.3f;
            // The entry bearing is the anchor's bearing swung up to 70 deg either way. The pair
            // starts 1.1-1.5 km beyond the anchor along it and heads back in along -side, so both
            // cross the patrol area.
            Vector3 side = (Quaternion.Euler(0f, UnityEngine.Random.Range(-70f, 70f), 0f) * anchor.normalized);
            Vector3 dir = -side;
            Vector3 start = you + anchor + side * UnityEngine.Random.Range(1100f, 1500f);
            start.y = you.y + (knife ? UnityEngine.Random.Range(70f, 140f) : UnityEngine.Random.Range(230f, 460f));
            // Sides are drawn at random, so either team can lead.
            int blueTeam = UnityEngine.Random.value < 0.5f ? 0 : 1;
            Plane a = Spawn(you, blueTeam, anchor, knife, start, dir);
            // The second jet trails the first by 450-750 m along the heading, up to 120 m to the
            // side and -30 to +60 m in height, on the same heading, so it starts on the leader's
            // tail.
            Plane b = Spawn(you, 1 - blueTeam, anchor, knife,
                start - dir * UnityEngine.Random.Range(450f, 750f) + Vector3.Cross(Vector3.up, dir) * UnityEngine.Random.Range(-120f, 120f) + Vector3.up * UnityEngine.Random.Range(-30f, 60f), dir);
            // Mutual targets are set only when both spawned. A lone survivor gets a target later
            // from PickTarget in Fly.
            if (a != null && b != null) { b.Target = a; a.Target = b; }
        }

        // Rejoin: one jet appears behind/above the least-chased enemy and goes after it
        private static void SpawnSingle(Vector3 you, int team)
        {
            // Picks the live enemy of the given team with the fewest planes targeting it; on a tie
            // the earliest in the list wins. Every live non-debris plane of the other team is a
            // candidate.
            Plane target = null; int worst = int.MaxValue;
            foreach (Plane p in Planes)
            {
                if (p.Dead || p.Team < 0 || p.Team == team) continue;
                int chasers = 0;
                foreach (Plane q in Planes) if (!q.Dead && q.Target == p) chasers++;
                if (chasers < worst) { worst = chasers; target = p; }
            }
            // With no enemy to rejoin against, a full pair is spawned instead.
            if (target == null) { SpawnPair(you); return; }
            // The newcomer starts 0.9-1.4 km behind the target along its velocity and 40-160 m
            // higher. A near-still target falls back to world forward.
            Vector3 flank = target.Vel.sqrMagnitude > 1f ? target.Vel.normalized : Vector3.forward;
            Vector3 start = target.Pos - flank * UnityEngine.Random.Range(900f, 1400f) + Vector3.up * UnityEngine.Random.Range(40f, 160f);
            // It takes the target's anchor and Low flag, so PickTarget's anchor penalty keeps it
            // in that fight. The heading is flattened; if the velocity was vertical, the flat
            // vector is zero and Spawn uses world forward.
            Plane p2 = Spawn(you, team, target.AnchorOff, target.Low, start, flank.WithY(0f).normalized);
            if (p2 != null) p2.Target = target;
        }

        /// <summary>
        /// Builds a jet model and its Plane record, places it, seeds its trail and sound, and
        /// appends it to Planes. It returns null only when no model could be built, and callers
        /// treat that as a skipped spawn. Low jets fly a 40-160 m band above the ground, others
        /// 160-520 m. Random timers stagger the first gun burst, missile, ground attack and circle
        /// reversal, so new jets do not act in step.
        /// </summary>
        private static Plane Spawn(Vector3 you, int team, Vector3 anchor, bool low, Vector3 at, Vector3 heading)
        {
            // The F16 builder is tried first; only if it returns null is a random model picked,
            // Raptor (F18-like) for team 1; otherwise the F14, F15 and MiG29 odds pick Flanker
            // (split nacelles: F14, MiG29) or Raptor (F15).
            FighterModel.Parts parts = FighterModel.BuildF16(team == 1)
                ?? FighterModel.Build(team == 1 ? FighterModel.Kind.Raptor : (UnityEngine.Random.value < 0.4f ? FighterModel.Kind.Flanker : (UnityEngine.Random.value < 0.6f ? FighterModel.Kind.Raptor : FighterModel.Kind.Flanker)));
            if (parts == null) return null;
            // The ground estimate is probed from 2 km above the spawn point. The max keeps it no
            // lower than 1.7 m below the player's head, the floor height used throughout this
            // class.
            float ground = Mathf.Max(GroundBelow(at + Vector3.up * 2000f, you), you.y - 1.7f);
            Plane p = new Plane { Parts = parts, Team = team, Low = low, AnchorOff = anchor,
                MinH = low ? 40f : 160f, MaxH = low ? 160f : 520f,
                Speed = UnityEngine.Random.Range(200f, 220f), RollSpin = UnityEngine.Random.value < 0.5f ? 1f : -1f,
                NextGun = Time.time + UnityEngine.Random.Range(1.5f, 4f), NextMissile = Time.time + UnityEngine.Random.Range(4f, 9f),
                NextAttack = Time.time + UnityEngine.Random.Range(30f, 60f), GroundY = ground, CircleDir = UnityEngine.Random.value < 0.5f ? -1f : 1f,
                CircleAlt = low ? UnityEngine.Random.Range(80f, 140f) : UnityEngine.Random.Range(200f, 400f),
                Phase = UnityEngine.Random.value * 10f, NextReverse = Time.time + UnityEngine.Random.Range(8f, 16f) };
            if (heading.sqrMagnitude < 0.01f) heading = Vector3.forward;
            // The start height is raised to at least ground + MinH + 30, with a random pick up to
            // MaxH. Example: a low jet over ground at 0 starts no lower than 70 m. The next check
            // re-rolls the height when the requested point was below the band.
            p.Pos = new Vector3(at.x, Mathf.Max(at.y, ground + UnityEngine.Random.Range(p.MinH + 30f, p.MaxH)), at.z);
            if (at.y < ground + p.MinH) p.Pos.y = ground + UnityEngine.Random.Range(p.MinH + 30f, p.MaxH);
            p.Vel = heading.normalized * p.Speed;
            p.LastVel = p.Vel;
            p.Rot = Quaternion.LookRotation(heading, Vector3.up);
            parts.Root.transform.SetPositionAndRotation(p.Pos, p.Rot);
            // A first trail sample is recorded now, so Sample has data before the jet's first
            // frame.
            Record(p, Time.time);
            // The jet's looping roar samples the recorded trail through Sample, so past positions
            // come from real flight history. The 9 s lookback fits inside the roughly 10 s of
            // samples that Record keeps.
            p.Air = new AirSound((float t, out Vector3 v) => Sample(p, t, out v), Time.time, 0f,
                Sfx.JetRoarClip(), 0.35f, JetSoundSpeed, true) { MaxLookback = 9f };
            Planes.Add(p);
            return p;
        }

        // Ground spot around you that's far from the recent ones, so attacks
        // don't keep landing on the same spot
        public static Vector3 PickGroundSpot(Vector3 you, float min, float max)
        {
            Vector3 bestOff = Vector3.forward * max;
            float bestGap = -1f;
            // Best of 10 candidates. Each is a random bearing at a uniform distance between min
            // and max, scored by its distance to the nearest of the last six chosen offsets.
            // Offsets are relative to the player, so spacing is judged around where the player
            // stands now. With no history the first candidate wins.
            for (int tries = 0; tries < 10; tries++)
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle;
                Vector2 d = c.normalized * UnityEngine.Random.Range(min, max);
                Vector3 off = new Vector3(d.x, 0f, d.y);
                float gap = 5000f;
                foreach (Vector3 q in RecentSpots) gap = Mathf.Min(gap, (q - off).magnitude);
                if (gap > bestGap) { bestGap = gap; bestOff = off; }
            }
            // The history holds at most six entries, and the oldest is dropped first.
            RecentSpots.Add(bestOff); if (RecentSpots.Count > 6) RecentSpots.RemoveAt(0);
            Vector3 at = you + bestOff;
            // The spot's height comes from a probe 400 m above it.
            at.y = GroundBelow(at + Vector3.up * 400f, you);
            return at;
        }

        /// <summary>
        /// Steers a dogfighter for one frame by layering goals: chase or patrol, evasive jinks, a
        /// leash back to the anchor, the altitude band, then terrain avoidance, which may override
        /// all of them. The jet turns toward the result at a limited rate, and Energy adjusts its
        /// speed. Transit jets go to Overhead and attacking jets to AttackFly.
        /// </summary>
        private static void Fly(Plane p, Vector3 you, float now, float dt)
        {
            if (p.Transit) { Overhead(p, you, now, dt); return; }
            // Retargets when the target is missing, dead or no longer in Planes. PickTarget may
            // return null, which leaves the jet patrolling.
            if (p.Target == null || p.Target.Dead || !Planes.Contains(p.Target)) p.Target = PickTarget(p);

            if (now >= p.NextGroundCheck)
            {
                p.NextGroundCheck = now + 0.2f;
                float gy = you.y - 1.7f;
                // Scan along the ground track, not just under us — otherwise a
                // jet pulls back up the instant after crossing a ridge and the
                // mountains between us... get skipped.
                Vector3 h = p.Vel.WithY(0f);
                // Velocity times 1.5 and 3 gives ground points 1.5 s and 3 s ahead: at 200 m/s,
                // 300 m and 600 m along the track. The scan refreshes every 0.2 s to limit map
                // queries.
                p.GroundY = Mathf.Max(new float[] { MapScan.Height(p.Pos, gy), MapScan.Height(p.Pos + h * 1.5f, gy), MapScan.Height(p.Pos + h * 3f, gy), gy });
            }
            // Launch sets FlaresAt when a missile comes in. Resetting it to MaxValue makes each
            // scheduling pop exactly one salvo of 6-10 flares.
            if (now >= p.FlaresAt) { p.FlaresAt = float.MaxValue; PopFlares(p.Pos, p.Vel, p.Rot, p, UnityEngine.Random.Range(6, 11)); }
            // A ground attack starts only when its timer is up, no enemy is on this jet's tail and
            // no other plane is in any attack state. If another plane is attacking, it retries in
            // 6-12 s.
            if (p.Attack == 0 && now >= p.NextAttack && !BeingChased(p))
            {
                int active = 0;
                foreach (Plane q in Planes) if (!q.Dead && q.Attack > 0) active++;
                if (active < 1) StartAttack(p, you, now);
                else p.NextAttack = now + UnityEngine.Random.Range(6f, 12f);
            }
            if (p.Attack > 0) { AttackFly(p, you, now, dt); return; }

            // Combat mode needs the target within 1.5 km and within about 72 deg of the nose (dot
            // > 0.3). Otherwise the jet orbits its anchor.
            bool combat = p.Target != null && (p.Target.Pos - p.Pos).magnitude < 1500f
                && Vector3.Dot(p.Vel.normalized, (p.Target.Pos - p.Pos) / Mathf.Max(1f, (p.Target.Pos - p.Pos).magnitude)) > 0.3f;
            Vector3 want;
            if (combat)   // pull-lead: steer at where the target will be
            {
                // Lead time is the distance over a closing speed taken as the jet's speed + 150
                // m/s (at least 100), capped at 2.5 s. Example: 700 m at 200 m/s gives 2 s, so the
                // aim point is where the target will be in 2 s. Clamping the vertical part to
                // ±0.45 before renormalizing keeps the pursuit from going near vertical.
                float t = (p.Target.Pos - p.Pos).magnitude / Mathf.Max(100f, p.Speed + 150f);
                Vector3 aim = p.Target.Pos + p.Target.Vel * Mathf.Min(t, 2.5f) - p.Pos;
                want = aim.normalized; want.y = Mathf.Clamp(want.y, -0.45f, 0.45f); want.Normalize();
            }
            else
            {
                want = Circle(p, you, now);
            }

            bool fleeing = BeingChased(p);
            // While chased, a new jink is drawn every 1.2-2.6 s, with a random side and a 0.6-1.4
            // s length. Pose also reads JinkUntil and rolls the airframe for as long as it lasts.
            if (fleeing && now >= p.NextJink) { p.NextJink = now + UnityEngine.Random.Range(1.2f, 2.6f); p.JinkSide = UnityEngine.Random.value < 0.5f ? -1f : 1f; p.JinkUntil = now + UnityEngine.Random.Range(0.6f, 1.4f); }
            if (fleeing && now < p.JinkUntil)
            {
                Vector3 side = Vector3.Cross(Vector3.up, p.Vel.normalized).normalized * p.JinkSide;
                // During a jink the pursuit direction keeps only a 0.3 weight, against a full
                // sideways unit vector and a random -0.4 to 0.6 vertical kick, so the break turn
                // wins.
                want = (want * 0.3f + side + Vector3.up * UnityEngine.Random.Range(-0.4f, 0.6f)).normalized;
            }

            // Leash: stay roughly around the patrol point instead of drifting off miles
            Vector3 fromAnchor = (p.Pos - (you + p.AnchorOff)).WithY(0f);
            // Beyond 480 m from the anchor, the heading blends back toward it, fully at 700 m.
            // Example: 590 m out blends halfway, (590 - 480) / 220 = 0.5.
            if (fromAnchor.magnitude > Leash)
                want = Vector3.Lerp(want, (-fromAnchor).normalized, Mathf.Clamp01((fromAnchor.magnitude - Leash) / 220f)).normalized;

            float agl = p.Pos.y - p.GroundY;
            // Low jets are nudged down above 60% of MaxH, which is 96 m for the 160 m band. Below
            // MinH the upward push grows to 2.5 at 60 m under it. Above MaxH the downward push
            // caps at 1.5, so leaving the floor outweighs leaving the ceiling.
            if (p.Low && agl > p.MaxH * 0.6f) want = (want - Vector3.up * 0.35f).normalized;
            if (agl < p.MinH) want = (want + Vector3.up * Mathf.Clamp01((p.MinH - agl) / 60f) * 2.5f).normalized;
            if (agl > p.MaxH) want = (want - Vector3.up * Mathf.Clamp((agl - p.MaxH) / 60f, 0f, 1.5f)).normalized;

            // The turn rate is 30 deg/s, or 34 when fleeing. Avoid may swap the heading for an
            // escape climb and raise the rate to 58. Clearance is 18 m for low jets and 30 m
            // otherwise.
            float rateDeg = fleeing ? 34f : 30f;
            Avoid(p, you, ref want, ref rateDeg, p.Low ? 18f : 30f);

            float rate = rateDeg * Mathf.Deg2Rad;
            Vector3 fwd = Vector3.RotateTowards(p.Vel.normalized, want, rate * dt, 0f);
            // Speed eases toward 225 m/s when fleeing, 185 for low jets or 195 otherwise, at 7 m/s
            // per second. Energy then bleeds or adds speed for climb and turn. LastVel is stored
            // before the new velocity, so Pose can derive acceleration from the difference.
            p.Speed = Mathf.MoveTowards(p.Speed, fleeing ? 225f : (p.Low ? 185f : 195f), 7f * dt);
            p.Speed = Energy(p, fwd, rate * Mathf.Rad2Deg, dt);
            p.LastVel = p.Vel;
            p.Vel = fwd * p.Speed;
            p.Pos += p.Vel * dt;
            KeepAboveGround(p, you);
        }

        /// <summary>
        /// Returns the patrol heading used outside combat. As a side effect it may flip the orbit
        /// direction.
        /// </summary>
        private static Vector3 Circle(Plane p, Vector3 you, float now)
        {
            Vector3 c = you + p.AnchorOff;
            Vector3 toC = (p.Pos - c).WithY(0f);
            float d = toC.magnitude;
            Vector3 radial = d > 1f ? toC / d : Vector3.forward;
            // Every 8-16 s the orbit direction flips with a 45% chance.
            if (now >= p.NextReverse) { p.NextReverse = now + UnityEngine.Random.Range(8f, 16f); if (UnityEngine.Random.value < 0.45f) p.CircleDir = -p.CircleDir; }
            // A tangential term along CircleDir plus a radial term settles the orbit near 400 m.
            // At 600 m out the radial weight is (400 - 600) / 400 * 2.5 = -1.25, clamped to -1.2,
            // which pulls inward. At 200 m it is +1.2 outward, and at 400 m the jet flies the pure
            // tangent.
            Vector3 want = Vector3.Cross(Vector3.up, radial) * p.CircleDir + radial * Mathf.Clamp((400f - d) / 400f * 2.5f, -1.2f, 1.2f);
            // The height target is CircleAlt above the floor, swinging ±25 m for low jets or ±70 m
            // otherwise on a sine of about 21 s; Phase offsets each jet. The vertical part is the
            // height error over 150 m, clamped to ±0.5.
            float targetY = you.y - 1.7f + p.CircleAlt + Mathf.Sin(now * 0.3f + p.Phase) * (p.Low ? 25f : 70f);
            want.y = Mathf.Clamp((targetY - p.Pos.y) / 150f, -0.5f, 0.5f);
            return want.normalized;
        }

        /// <summary>
        /// True when any live non-debris enemy within 700 m has its velocity within about 32 deg of
        /// the line to this jet (dot &gt; 0.85). Enemy transit jets count too.
        /// </summary>
        private static bool BeingChased(Plane p)
        {
            foreach (Plane q in Planes)
            {
                if (q.Dead || q.Team == p.Team || q.Team < 0) continue;
                Vector3 to = p.Pos - q.Pos;
                if (to.sqrMagnitude < 700f * 700f && Vector3.Dot(q.Vel.normalized, to.normalized) > 0.85f) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest live enemy fighter, skipping debris and transit jets. Squared distance
        /// is jittered by ±20%, so near-ties break at random. Planes with another anchor get an
        /// eightfold penalty, about 2.8 times the distance, so jets favour their own fight. Returns
        /// null when no enemy qualifies.
        /// </summary>
        private static Plane PickTarget(Plane p)
        {
            Plane best = null; float bestD2 = float.MaxValue;
            foreach (Plane q in Planes)
            {
                if (q.Dead || q.Team == p.Team || q.Team < 0 || q.Transit) continue;
                float d2 = (q.Pos - p.Pos).sqrMagnitude * UnityEngine.Random.Range(0.8f, 1.2f);
                if ((q.AnchorOff - p.AnchorOff).sqrMagnitude > 1f) d2 *= 8f;   // stay in your own fight
                if (d2 < bestD2) { bestD2 = d2; best = q; }
            }
            return best;
        }

        // Body axis, bank from the turn, afterburner flame, condensation vapour
        private static void Pose(Plane p, float now, float dt)
        {
            // Felt acceleration is the velocity change this frame plus 1 g upward. In straight
            // level flight that is 9.81 m/s² straight up, so g reads 1.
            Vector3 a = (p.Vel - p.LastVel) / Mathf.Max(0.001f, dt) + Vector3.up * 9.81f;
            Vector3 fwd = p.Vel.normalized;
            // Only the part across the flight path is kept. Using it as the up vector banks the
            // model so its lift points into the turn. If it vanishes, world up is used.
            Vector3 acc = a - fwd * Vector3.Dot(a, fwd);
            if (acc.sqrMagnitude < 0.01f) acc = Vector3.up;
            Quaternion target = Quaternion.LookRotation(fwd, acc.normalized);
            // Exponential smoothing at rate 6 per second does not depend on frame rate. After 0.1
            // s about 45% of the remaining rotation is covered.
            p.Rot = Quaternion.Slerp(p.Rot, target, 1f - Mathf.Exp(-dt * 6f));
            // A jink rolls the model at 260 deg/s toward JinkSide. Afterwards the roll is wrapped
            // to -180..180 and unwound at 300 deg/s. Roll is applied on top of Rot for the
            // transform only and never feeds back into flight.
            if (now < p.JinkUntil) p.Roll += 260f * dt * p.JinkSide;
            else p.Roll = Mathf.MoveTowards(Mathf.DeltaAngle(0f, p.Roll), 0f, 300f * dt);
            p.Parts.Root.transform.SetPositionAndRotation(p.Pos, p.Rot * Quaternion.Euler(0f, 0f, p.Roll));

            // The flame flickers ±10%, and the phase varies with x position so jets do not flicker
            // in step.
            float flame = 1f + Mathf.Sin(now * 51f + p.Pos.x) * 0.1f;
            float g = acc.magnitude / 9.81f;
            // Afterburner level runs 0-1: 0.25 at cruise, more in a climb, +0.5 during a jink and
            // +1/8 per extra g. Example: level unaccelerated flight gives 0.25, a flame length of
            // lerp(1.1, 3.2, 0.25) = 1.625 before flicker.
            float afterburn = Mathf.Clamp01(0.25f + fwd.y * 1.5f + (now < p.JinkUntil ? 0.5f : 0f) + (g - 1f) / 8f);
            float f = Mathf.Lerp(1.1f, 3.2f, afterburn) * flame;
            foreach (Transform tr in p.Parts.Flames) if (tr != null) tr.localScale = new Vector3(tr.localScale.x, tr.localScale.y, f);
            Vapour(p, g);
        }

        // Condensation off the wings when pulling hard.
        // Cheap: two small trails, emission scaled by g.
        private static void Vapour(Plane p, float g)
        {
            // Skipped when Perf.Vapour is off or there is no model. The two trails are created on
            // first use at the wingtips (half the span, at least 3 m out), 15% of the length
            // behind the root, with emission starting at zero.
            if (p.Parts?.Root == null || !Perf.Vapour) return;
            if (p.VaporL == null)
            {
                float half = Mathf.Max(3f, p.Parts.Span * 0.5f);
                Transform t = p.Parts.Root.transform;
                p.VaporL = Boom.Trail(t, new Vector3(-half, 0f, -p.Parts.Length * 0.15f), false, 0.4f);
                p.VaporR = Boom.Trail(t, new Vector3(half, 0f, -p.Parts.Length * 0.15f), false, 0.4f);
                foreach (var ps in new[] { p.VaporL, p.VaporR })
                    if (ps != null) { SmokeCloud.SetLifetime(ps.main, 0.5f, 0.9f); ps.emission.rateOverTimeMultiplier = 0f; }
            }
            // Vapour appears only above 3.2 g and reaches 420 per second at 6.2 g. Example: 4.7 g
            // gives 210.
            float rate = g > 3.2f ? Mathf.Lerp(0f, 420f, Mathf.Clamp01((g - 3.2f) / 3f)) : 0f;
            foreach (var ps in new[] { p.VaporL, p.VaporR })
                if (ps != null) ps.emission.rateOverTimeMultiplier = rate;
        }

        // Bleed for turns and climb, regain in a dive
        private static float Energy(Plane p, Vector3 fwd, float turnDegPerSec, float dt)
        {
            // Climbing costs 1.1 times the gravity component along the path, and diving adds it
            // back. Each deg/s of turn above 20 costs 0.06 m/s per second, and the result is
            // clamped to 140-400 m/s. Example: a 34 deg/s turn loses (34 - 20) * 0.06 = 0.84 m/s
            // each second.
            return Mathf.Clamp(p.Speed - 9.81f * fwd.y * dt * 1.1f - Mathf.Max(0f, turnDegPerSec - 20f) * 0.06f * dt, 140f, 400f);
        }

        // ---------------------------------------------------------------
        // Ground attack. A jet flips into attack mode: either a low pass
        // straight at you, or a pop-up, dive, then a run over a spot near you
        // with bombs or rockets plus the gun.
        // Other jets keep duelling overhead meanwhile.
        // ---------------------------------------------------------------
        private const float Leash = 480f;   // how far a fighter may stray from its patrol point

        private const float JetSoundSpeed = 520f;   // sound speed used to time the flyby clips

        /// <summary>
        /// Chooses between a low pass and a dive attack. While fewer than two planes are on a low
        /// pass, a low pass is rolled at 70% for low jets and 45% for others. A dive attack picks a
        /// ground spot 160-600 m out and carries 8 rockets (45%) or 4 bombs. NextStrafe at zero
        /// lets the gun fire on the first eligible frame of the dive.
        /// </summary>
        private static void StartAttack(Plane p, Vector3 you, float now)
        {
            int active = 0;
            foreach (Plane q in Planes) if (!q.Dead && (q.Attack == 4 || q.Attack == 5)) active++;
            if (active < 2 && UnityEngine.Random.value < (p.Low ? 0.7f : 0.45f)) { StartLowPass(p, you); return; }
            p.AttackAt = PickGroundSpot(you, 160f, 600f);
            p.Attack = 1;
            p.UseRockets = UnityEngine.Random.value < 0.45f;
            p.Ordnance = p.UseRockets ? 8 : 4;
            p.NextStrafe = 0f;
        }

        // Low pass: straight at you on the deck, then pull up and away. The
        // flyby sound is timed for when the jet actually passes you.
        private static void StartLowPass(Plane p, Vector3 you)
        {
            Vector3 inbound = (p.Pos - you).WithY(0f);
            if (inbound.sqrMagnitude < 1f) inbound = Vector3.forward;
            // The heading points back toward the player from the jet's position, swung up to 35
            // deg. The aim line is offset sideways by 12-60 m, so the jet passes beside the player
            // rather than through them.
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * (-inbound.normalized);   // roughly head-on
            Vector3 cross = Vector3.Cross(Vector3.up, dir);
            float miss = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(12f, 60f);
            Vector3 point = you + cross * miss;
            point.y = GroundBelow(point + Vector3.up * 400f, you);
            // Pass height is 18-45 m, and 35% of passes end in a roll.
            p.PassDir = dir; p.PassPoint = point; p.PassH = UnityEngine.Random.Range(18f, 45f); p.PassRoll = UnityEngine.Random.value < 0.35f;
            p.PassSound = false; p.AttackAt = point;
            p.Attack = 4;
            p.NextStrafe = Time.time + 50f;   // give up if can't get close
        }

        // Schedule the flyby sound for the moment the jet is actually abeam
        private static void PassSound(Plane p, Vector3 you, float now, float along)
        {
            // along is negative before the pass point, so -along / speed is the time until the jet
            // is abeam; speed is floored at 150 m/s. Example: 1200 m out at 250 m/s, the pass is
            // 4.8 s away. The closest distance is measured from the player to the pass point
            // raised to pass height.
            float tBack = -along / Mathf.Max(150f, p.Speed);   // along is negative when still inbound
            Vector3 passAt = p.PassPoint + Vector3.up * p.PassH;
            ScheduleFlyby(p, now + tBack, (you - passAt).magnitude);
        }

        // Point on the pass line, `along` metres from the pass point
        private static Vector3 OnPassLine(Plane p, float along)
            => p.PassPoint + p.PassDir * along;

        /// <summary>
        /// Steers a jet through its attack states, switching state as the geometry allows. It then
        /// applies the same limited turn, speed easing and terrain checks as Fly. States 4 and 5
        /// are the low pass, 1 and 2 the dive attack, and any other value is the climb-out that
        /// hands the jet back to Fly.
        /// </summary>
        private static void AttackFly(Plane p, Vector3 you, float now, float dt)
        {
            Vector3 to = p.AttackAt - p.Pos;
            Vector3 hto = to.WithY(0f);
            float agl = p.Pos.y - p.AttackAt.y;
            Vector3 want;
            float rateDeg = 30f;
            switch (p.Attack)
            {
                case 4:   // low pass run-in: line up on the pass line well out
                {
                    // along is the signed distance past the pass point, measured along PassDir.
                    float along = Vector3.Dot(p.Pos - p.PassPoint, p.PassDir);
                    // The run-in aims at a point 2.2 km before the pass point and 160 m above its
                    // ground, so the jet swings out and lines up long before reaching the player.
                    Vector3 lead = OnPassLine(p, -2200f); lead.y = p.PassPoint.y + 160f;
                    want = (lead - p.Pos).normalized; rateDeg = 30f;
                    float sideOff = (p.Pos - OnPassLine(p, along)).WithY(0f).magnitude;
                    // The pass starts once the jet is more than 1.3 km short, within 450 m of the
                    // line and heading within 60 deg of it. It also starts as soon as the jet is
                    // within 500 m horizontally of the run-in point.
                    if (along < -1300f && sideOff < 450f && Vector3.Angle(p.Vel.WithY(0f), p.PassDir) < 60f) p.Attack = 5;
                    else { Vector3 dd = (lead - p.Pos).WithY(0f); if (dd.magnitude < 500f) p.Attack = 5; }
                    // The 50 s deadline is checked last, so it wins over a switch to the pass in
                    // the same frame.
                    if (now > p.NextStrafe) { p.Attack = 3; p.AttackAt = p.PassPoint; }   // ran out of time — just climb out
                    break;
                }
                case 5:   // the pass: down the line at pass height, then climb away
                {
                    float along = Vector3.Dot(p.Pos - p.PassPoint, p.PassDir);
                    // The steering point runs ahead on the line by 450 m or two seconds of flight,
                    // whichever is larger (550 m at 275 m/s). The ground there is merged with the
                    // scanned GroundY, so rising ground ahead lifts the point early.
                    Vector3 far = OnPassLine(p, along + Mathf.Max(450f, p.Speed * 2f));
                    float groundY = Mathf.Max(p.GroundY, GroundBelow(far + Vector3.up * 300f, you));
                    // Higher over what's ahead far out, down to pass height near you
                    float passAlt = Mathf.Lerp(p.PassH, 120f, Mathf.Clamp01((-along - 300f) / 1200f));
                    // Example: at along -900 the blend is (900 - 300) / 1200 = 0.5, halfway
                    // between pass height and 120 m. Within 300 m of the pass point the jet is at
                    // full pass height.
                    far.y = groundY + passAlt;
                    want = (far - p.Pos).normalized; rateDeg = 26f;
                    // Below 14 m over the scanned ground, the heading gets an extra upward push.
                    if (p.Pos.y - p.GroundY < 14f) want = (want + Vector3.up * 0.6f).normalized;
                    // The flyby clip is scheduled once, as the jet comes within 1.3 km of the pass
                    // point.
                    if (!p.PassSound && along > -1300f) { p.PassSound = true; PassSound(p, you, now, along); }
                    if (along > 350f) { p.Attack = 3; p.AttackAt = p.PassPoint;   // climb out once clear
                        // A rolling pass borrows the jink timer: Pose rolls at 260 deg/s for 1.38
                        // s, about 359 deg, one full roll.
                        if (p.PassRoll) { p.JinkSide = UnityEngine.Random.value < 0.5f ? -1f : 1f; p.JinkUntil = now + 1.38f; } }
                    break;
                }
                case 1:   // ingress: pop up and come down
                {
                    // Pop-up point is 300 m short of the target and 260 m up for low jets,
                    // otherwise 480 m up.
                    Vector3 pop = (p.AttackAt + Vector3.up * (p.Low ? 260f : 480f)) - hto.normalized * 300f;
                    want = (pop - p.Pos).normalized;
                    // The dive starts only from 700-1600 m out horizontally, above 150 m (low) or
                    // 300 m relative to the target's ground height, and within 35 deg of pointing
                    // at it.
                    if (hto.magnitude < 1600f && hto.magnitude > 700f && agl > (p.Low ? 150f : 300f) && Vector3.Angle(p.Vel.WithY(0f), hto) < 35f) p.Attack = 2;
                    // Closer than 700 m while still on ingress, the heading is pushed away from
                    // the target, so the jet opens distance for another approach.
                    if (hto.magnitude < 700f) want = (want - hto.normalized * 1.5f).normalized;
                    break;
                }
                case 2:   // pass: dive at the target, shoot + bomb or rocket
                {
                    // State 2 dives straight at the target with a reduced 22 deg/s turn rate.
                    want = to.normalized; rateDeg = 22f;
                    float d = to.magnitude;
                    if (p.Ordnance > 0 && now >= p.NextDrop)
                    {
                        // Release starts inside 950 m for rockets or 650 m for bombs, one every
                        // 0.12 s or 0.2 s. The 8 rockets leave over about 0.84 s and the 4 bombs
                        // over about 0.6 s.
                        if (d < (p.UseRockets ? 950f : 650f))
                        {
                            p.NextDrop = now + (p.UseRockets ? 0.12f : 0.2f); p.Ordnance--;
                            // Rockets start 6 m ahead of and 0.8 m below the jet and aim within 30
                            // m of the spot. Bombs leave 1.5 m below with 95% of the jet's
                            // velocity.
                            if (p.UseRockets) GroundRocket(p.Pos + p.Vel.normalized * 6f - p.Parts.Root.transform.up * 0.8f, p.Vel,
                                p.AttackAt + RandomFlat(30f));
                            else DropBomb(p.Pos - p.Parts.Root.transform.up * 1.5f, p.Vel * 0.95f, you);
                        }
                    }
                    // Gun bursts of 0.9 s fire every 1.6 s while the jet is 300-1100 m from the
                    // spot. The tracers get the spot's height as their ground, so they burst
                    // there.
                    if (now >= p.NextStrafe && d < 1100f && d > 300f)
                    {
                        p.NextStrafe = now + 1.6f;
                        // The aim spot is picked once, so the gun lambdas keep a fixed spot.
                        Vector3 spot = p.AttackAt + RandomFlat(20f);
                        // The lambdas read the jet live, so the stream follows it through the
                        // dive.
                        FireGun(() => GunMuzzle(p), () => spot + RandomFlat(6f), () => p.Vel, 0.9f, 0.006f, spot.y);
                    }
                    // The dive ends near the ground or on passing over the spot. The height floor
                    // is 45 m plus 0.12 s of speed, about 79 m at 280 m/s.
                    if (agl < 45f + p.Speed * 0.12f || hto.magnitude < 110f) p.Attack = 3;   // past it: climb away
                    break;
                }
                default:  // climb out, then resume duty
                {
                    // The climb-out heading is 1.3 up for every 1 forward, about 52 deg, at 42
                    // deg/s. If the flat velocity is zero, its normalized vector is zero and the
                    // jet heads straight up.
                    want = (p.Vel.WithY(0f).normalized + Vector3.up * 1.3f).normalized; rateDeg = 42f;
                    // At 130 m (low) or 300 m above the attack spot's height, the jet returns to
                    // duty and the next attack waits 40-80 s. PassSound is cleared so the next low
                    // pass can schedule its own clip.
                    if (agl > (p.Low ? 130f : 300f)) { p.Attack = 0; p.PassSound = false; p.NextAttack = now + UnityEngine.Random.Range(40f, 80f); }
                    break;
                }
            }
            // Terrain clearance is tighter during the low pass (9 m) and the dive (14 m) than in
            // other states (20 m), so Avoid intervenes later on the run.
            Avoid(p, you, ref want, ref rateDeg, p.Attack == 5 ? 9f : (p.Attack == 2 ? 14f : 20f));
            Vector3 fwd = Vector3.RotateTowards(p.Vel.normalized, want, rateDeg * Mathf.Deg2Rad * dt, 0f);
            // Target speed is 280 m/s in the dive, 275 on the pass and 250 otherwise, approached
            // at 9 m/s per second.
            p.Speed = Mathf.MoveTowards(p.Speed, p.Attack == 2 ? 280f : (p.Attack == 5 ? 275f : 250f), 9f * dt);
            p.Speed = Energy(p, fwd, rateDeg, dt);
            p.LastVel = p.Vel;
            p.Vel = fwd * p.Speed;
            p.Pos += p.Vel * dt;
            KeepAboveGround(p, you);
        }

        // ---- terrain avoidance: relative ground track + escape turn ----
        // Walks the ground track ahead along the best-case pull-up (40 deg/s up
        // to a 50 deg climb). If terrain would still come within clearance,
        // steer into a 50 deg escape climb.
        private static bool Avoid(Plane p, Vector3 you, ref Vector3 want, ref float rateDeg, float clearance)
        {
            // When terrain ahead would come within clearance even on a best-case pull-up, returns
            // true and overwrites want and rateDeg. Callers use the changed values, not the
            // return. Nothing happens below 1 m/s.
            float v = p.Vel.magnitude;
            if (v < 1f) return false;
            Vector3 dir = p.Vel / v;
            Vector3 h = dir.WithY(0f);
            // A near-vertical velocity has no usable ground track, so the body's forward axis is
            // tried first, then world forward.
            if (h.sqrMagnitude < 0.0025f) h = (p.Rot * Vector3.forward).WithY(0f);
            if (h.sqrMagnitude < 0.0001f) h = Vector3.forward;
            h.Normalize();
            // gamma is the flight path angle. r is the radius of a 40 deg/s turn, about 358 m at
            // 250 m/s.
            float gamma = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f));
            float r = v / 0.6981317f;   // turn radius at 40 deg per second
            // The check starts from where the jet will be in 0.35 s.
            Vector3 c = p.Pos + p.Vel * 0.35f;
            float floorY = you.y - 1.7f;
            float gs = Mathf.Sin(gamma), gc = Mathf.Cos(gamma);
            // 0.8727 rad is 50 degrees; pullUpDist is the ground distance spent curving up to that
            // climb, and pullUpRise the height gained over it. Both are zero if already climbing
            // steeper.
            float pullUpDist = gamma < 0.87266463f ? r * (Mathf.Sin(0.87266463f) - gs) : 0f;
            // Example from level flight at 250 m/s: the pull-up covers 358 * sin 50 ≈ 274 m of
            // ground while rising 358 * (1 - cos 50) ≈ 128 m.
            float pullUpRise = gamma < 0.87266463f ? r * (gc - Mathf.Cos(0.87266463f)) : 0f;
            // After the arc, the path climbs at the steeper of the current angle and 50 deg (tan
            // 50 ≈ 1.19 m per metre).
            float climbSlope = Mathf.Tan(Mathf.Max(gamma, 0.87266463f));
            // The lookahead is 700 m or 5 s of flight, whichever is longer, sampled every 20 m.
            float range = Mathf.Max(700f, v * 5f);
            // If the start point is already lower than half the clearance over the ground, the
            // escape triggers at once.
            bool floor = c.y < MapScan.Height(c, floorY) + clearance * 0.5f;
            float s = 0f;
            while (!floor && s <= range)
            {
                float y;
                if (s <= pullUpDist)
                {
                    // On the arc, gs + s/r is the sine of the path angle after s metres of ground,
                    // so the rise is r * (cos gamma - cos theta). From a dive the arc first sinks
                    // below the start height before bottoming out, and the check includes that
                    // sag.
                    float cosTheta = Mathf.Clamp(gs + s / r, -1f, 1f);
                    y = c.y + r * (gc - Mathf.Sqrt(1f - cosTheta * cosTheta));
                }
                else
                    y = c.y + pullUpRise + (s - pullUpDist) * climbSlope;
                if (MapScan.Height(c + h * s, floorY) + clearance > y) floor = true;
                s += 20f;
            }
            if (!floor) return false;
            // The escape is a 50 deg climb along the ground track, entered at no less than 58
            // deg/s.
            Vector3 esc = h * Mathf.Cos(0.87266463f) + Vector3.up * Mathf.Sin(0.87266463f);
            want = esc.normalized; rateDeg = Mathf.Max(rateDeg, 58f);
            return true;
        }

        // Backstop: never below the terrain at our spot
        private static void KeepAboveGround(Plane p, Vector3 you)
        {
            // Hard floor 4 m above the terrain under the jet. When it clamps, downward velocity is
            // flattened while keeping Speed, so the jet skims instead of sinking again next frame.
            float minY = MapScan.Height(p.Pos, you.y - 1.7f) + 4f;
            if (p.Pos.y < minY)
            {
                p.Pos.y = minY;
                if (p.Vel.y < 0f) { Vector3 v = p.Vel; v.y = 0f; p.Vel = v.sqrMagnitude > 1f ? v.normalized * p.Speed : p.Rot * Vector3.forward * p.Speed; }
            }
        }

        /// <summary>
        /// Uniform random offset within a horizontal disc of radius r.
        /// </summary>
        private static Vector3 RandomFlat(float r) { Vector2 c = UnityEngine.Random.insideUnitCircle * r; return new Vector3(c.x, 0f, c.y); }

        // ---------------------------------------------------------------
        // Guns, steered missiles, kills
        // ---------------------------------------------------------------

        // Nose of jet p — where gun tracers start
        private static Vector3 GunMuzzle(Plane p)
        {
            if (p.Parts?.Root == null) return p.Pos;
            Transform t = p.Parts.Root.transform;
            // The muzzle sits 38% of the length forward of the root, 0.9 m right and 0.3 m up.
            // Without a model the jet's position is used.
            return t.position + t.forward * (p.Parts.Length * 0.38f) + t.right * 0.9f + t.up * 0.3f;
        }

        private static void Record(Plane p, float now)
        {
            // Samples are taken at most every 0.05 s and dropped once older than 10 s, but at
            // least two are kept so Sample can still interpolate.
            if (p.Trail.Count > 0 && now - p.Trail[p.Trail.Count - 1].t < 0.05f) return;
            p.Trail.Add((now, p.Pos, p.Vel));
            while (p.Trail.Count > 2 && now - p.Trail[0].t > 10f) p.Trail.RemoveAt(0);
        }

        /// <summary>
        /// Rebuilds position and velocity at time t. Before the first sample or after the last, it
        /// extrapolates in a straight line along that sample's velocity. Otherwise a binary search
        /// finds the pair around t and both values are interpolated. Example: samples at 10.00 s
        /// and 10.05 s with t = 10.02 give f = 0.4. With no samples it returns the live state.
        /// </summary>
        private static Vector3 Sample(Plane p, float t, out Vector3 vel)
        {
            var tr = p.Trail;
            if (tr.Count == 0) { vel = p.Vel; return p.Pos; }
            if (t <= tr[0].t) { vel = tr[0].vel; return tr[0].pos + tr[0].vel * (t - tr[0].t); }
            var last = tr[tr.Count - 1];
            if (t >= last.t) { vel = last.vel; return last.pos + last.vel * (t - last.t); }
            int lo = 0, hi = tr.Count - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (tr[mid].t <= t) lo = mid; else hi = mid; }
            float f = Mathf.InverseLerp(tr[lo].t, tr[hi].t, t);
            vel = Vector3.Lerp(tr[lo].vel, tr[hi].vel, f);
            return Vector3.Lerp(tr[lo].pos, tr[hi].pos, f);
        }

        // Audio priority by distance; jets making a pass at you are louder the closer they are
        private static void Loudness(Plane p, Vector3 you)
        {
            if (p.Air == null) return;
            float d = (p.Pos - you).magnitude;
            // The priority is pushed to the sound only when it changes. Prio starts at -1, so the
            // first call always sets it.
            int prio = d < 1000f ? 70 : 210;
            if (prio != p.Prio) { p.Prio = prio; p.Air.Priority = prio; }
            bool warn = p.Transit || p.Attack == 4 || p.Attack == 5 || (p.Attack == 3 && p.PassSound);
            // Transit jets, and jets on a low pass or climbing out of one, are louder: 3x at the
            // player, down to 1.5x at 900 m and beyond. Example: 450 m gives 2.25x.
            p.Air.VolumeScale = warn ? Mathf.Lerp(3f, 1.5f, Mathf.Clamp01(d / 900f)) : 1f;
        }

        // Schedule a fly-by sound where the jet will be at its closest along a straight line
        private static void Flyby(Plane p, Vector3 you, float now)
        {
            // Flyby is rate-limited through LastFlyby, which ScheduleFlyby sets 12 s into the
            // future. After any scheduled clip, the next one needs 22 s.
            if (now - p.LastFlyby < 10f || p.Air == null) return;
            Vector3 rel = p.Pos - you;
            float v2 = p.Vel.sqrMagnitude;
            if (v2 < 1f) return;
            // Example: a jet 1 km out flying straight at the player at 200 m/s gives t = 5 s and a
            // miss distance of 0.
            float t = -Vector3.Dot(rel, p.Vel) / v2;   // time until closest approach
            // Only passes 2.9-6.5 s ahead and within 500 m are scheduled.
            if (t < 2.9f || t > 6.5f) return;
            Vector3 miss = rel + p.Vel * t;
            float dmin = miss.magnitude;
            if (dmin > 500f) return;
            ScheduleFlyby(p, now + t, dmin);
        }

        // Play a fly-by clip timed so its peak lands when the jet's sound reaches you
        private static void ScheduleFlyby(Plane p, float passTime, float closest)
        {
            if (p.Air == null) return;
            // The rate limit is set before the clip lookup, so a missing clip still blocks
            // repeats.
            p.LastFlyby = Time.time + 12f;
            // the sound reaches you closest/speed after the pass
            int sel = UnityEngine.Random.Range(0, FlybyPeaks.Length);
            // One random index picks both the clip (jetfly1 to jetfly8) and its peak time in
            // FlybyPeaks, so the clips and the array must keep the same count and order.
            var clip = CustomSounds.Get("jetfly" + (sel + 1));
            // Example: a pass at 300 m is heard 300 / 520 ≈ 0.58 s after the jet is abeam.
            float finish = passTime + closest / JetSoundSpeed;
            if (clip != null)
            {
                float clipPeak = FlybyPeaks[sel];
                float preShift = Mathf.Min(2.8f, clipPeak);   // keep the pass as close to real time as the file's lead-in allows
                // Volume falls with distance: 100 m gives 1.29, clamped to 1.2, and 600 m gives
                // about 0.73. The floor is 0.4.
                float vol = Mathf.Clamp(1.4f - closest / 900f, 0.4f, 1.2f);
                p.Air.ScheduleClip(clip, finish - preShift, clipPeak - preShift, vol, 0.9f);
            }
            // The sonic boom is timed to the sound's arrival even when no flyby clip exists.
            if (p.Supersonic) p.BoomAt = finish;
        }

        // A jet (or a formation of up to three) roaring low across above you, sometimes a chase instead
        private static void SpawnOverhead(Vector3 you)
        {
            // The lane runs along a random horizontal direction and passes within 30 m of the
            // player to either side. Its ground height comes from a probe 400 m up.
            Vector2 c = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 side = new Vector3(c.x, 0f, c.y);
            Vector3 cross = Vector3.Cross(Vector3.up, side);
            Vector3 lanePos = you + cross * UnityEngine.Random.Range(-30f, 30f);
            lanePos.y = GroundBelow(lanePos + Vector3.up * 400f, you);
            // Pass height is 30-90 m. 22% of transits are supersonic at 390 m/s, the rest fly at
            // 250-290 m/s, and 55% carry 4-6 bombs.
            float passH = UnityEngine.Random.Range(30f, 90f);
            bool supersonic = UnityEngine.Random.value < 0.22f;   // then a sonic boom follows the pass
            bool dropsBombs = UnityEngine.Random.value < 0.55f;        // drops a stick of bombs near you
            float speed = supersonic ? 390f : UnityEngine.Random.Range(250f, 290f);
            int team = UnityEngine.Random.value < 0.5f ? 0 : 1;
            float formationRoll = UnityEngine.Random.value;
            // Formation roll: below 0.75 a single jet, below 0.93 a pair, otherwise three.
            int kind = formationRoll < 0.75f ? 1 : (formationRoll < 0.93f ? 2 : 3);   // mostly singles, sometimes a pair or three
            float chase = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            float offset = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(-320f, -160f) : UnityEngine.Random.Range(170f, 380f);
            // A single becomes a two-jet chase 40% of the time, and the other rolls are discarded.
            if (kind == 1 && UnityEngine.Random.value < 0.4f) { SpawnChase(you, side, cross, passH); return; }
            for (int i = 0; i < kind; i++)
            {
                float curve = i == 1 ? chase : -chase;
                // Wingmen sit 45 m out on alternate sides (the second on the chase side, the third
                // opposite), 40 m and 48 m back, and 8 m and 12 m higher.
                Vector3 lat = i == 0 ? Vector3.zero : (cross * curve * 45f - side * (40f + (i - 1) * 8f) + Vector3.up * (8f + (i - 1) * 4f));
                // Each jet starts 2.7 km before the lane point, 90 m above its pass height over
                // the higher of the terrain there and the lane ground.
                Vector3 start = lanePos - side * 2700f + lat;
                start.y = Mathf.Max(MapScan.Height(start, lanePos.y), lanePos.y) + passH + 90f;
                // Transit jets use the Low flag, a zero anchor and the lane as their pass line.
                // Speed and velocity are overridden after Spawn.
                Plane p = Spawn(you, team, Vector3.zero, true, start, side);
                // A failed model ends the formation, so a planned pair can end up as a single jet.
                if (p == null) break;
                p.Transit = true; p.Supersonic = supersonic;
                p.PassDir = side; p.PassPoint = lanePos + lat.WithY(0f); p.PassH = passH + lat.y;
                p.Speed = speed; p.Vel = side * speed;
                if (dropsBombs)
                {
                    p.BombsLeft = UnityEngine.Random.Range(4, 7);
                    // Bombs are released early by the distance they travel while falling. Fall
                    // time is sqrt(2h / g) plus 5%, with h at least 20 m. Example: PassH 49 m
                    // gives about 3.32 s, and at 270 m/s release comes 270 * 0.97 * 3.32 ≈ 870 m
                    // before the target offset. An offset 200 m past the player therefore releases
                    // near along -670.
                    float fall = Mathf.Sqrt(2f * Mathf.Max(20f, p.PassH) / 9.81f) * 1.05f;
                    // The offset lands the stick 160-320 m before or 170-380 m past the player.
                    // The second jet's stick is shifted 40 m further on.
                    p.BombAlong = offset + (i == 1 ? 40f : 0f) - speed * 0.97f * fall;
                }
            }
        }

        // Chase surprise: a line passing overhead, then a second jet trailing the same heading straight behind it
        private static void SpawnChase(Vector3 you, Vector3 dir, Vector3 side, float h)
        {
            // Here dir is the heading and side is the sideways axis. The lane passes 70-140 m to
            // one side of the player.
            Vector3 pass = you + side * ((UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(70f, 140f));
            pass.y = GroundBelow(pass + Vector3.up * 400f, you);
            int team = UnityEngine.Random.value < 0.5f ? 0 : 1;
            float speed = UnityEngine.Random.Range(255f, 280f);
            Plane lead = null;
            for (int i = 0; i < 2; i++)
            {
                // The chaser starts 480 m further back,
                // and is 14 m/s faster, so it closes during the pass.
                Vector3 start = pass - dir * (2700f + i * 480f);
                // The chaser also starts 15 m higher, passes 12 m higher and belongs to the
                // opposite team.
                start.y = Mathf.Max(MapScan.Height(start, pass.y), pass.y) + h + 90f + i * 15f;
                Plane p = Spawn(you, i == 0 ? team : 1 - team, Vector3.zero, true, start, dir);
                if (p == null) break;
                p.Transit = true; p.PassDir = dir; p.PassPoint = pass;
                p.PassH = h + i * 12f;
                p.Speed = speed + i * 14f; p.Vel = dir * p.Speed;
                // If the lead fails to spawn the loop stops, so a chaser never exists without a
                // lead.
                if (i == 0) { lead = p; p.Doomed = true; }   // the lead gets gunned down by the second jet
                else p.Hunter = lead;
            }
        }

        // Transit jet: follows its pass line over you, drops bombs if it has any,
        // times its flyby sound and sonic boom; a chaser guns down its lead.
        private static void Overhead(Plane p, Vector3 you, float now, float dt)
        {
            // A chaser fires once, when its lead is within 470 m of its pass point, aiming 0.3 s
            // ahead of the lead. Two delayed hits of 2 take a full-health lead from 3 to 1, then
            // below zero, so it dies about 0.75 s later.
            if (p.Hunter != null && !p.HunterFired && !p.Hunter.Dead)
            {
                var h = p.Hunter;
                if (Vector3.Dot(h.Pos - h.PassPoint, h.PassDir) > -470f)
                {
                    p.HunterFired = true;
                    FireGun(() => GunMuzzle(p), () => h.Pos + h.Vel * 0.3f, () => p.Vel, 1.1f, 0.003f);
                    DelayedHit(h, 2, 0.35f); DelayedHit(h, 2, 0.75f);
                }
            }
            if (now >= p.NextGroundCheck)
            {
                p.NextGroundCheck = now + 0.2f;
                float gy = you.y - 1.7f;
                Vector3 h = p.Vel.WithY(0f);
                // Transit jets scan the ground only under themselves and 1.5 s ahead.
                p.GroundY = Mathf.Max(new float[] { MapScan.Height(p.Pos, gy), MapScan.Height(p.Pos + h * 1.5f, gy), gy });
            }
            float along = Vector3.Dot(p.Pos - p.PassPoint, p.PassDir);
            // The steering point runs ahead on the pass line by 450 m or two seconds of flight,
            // whichever is larger; 780 m at 390 m/s.
            Vector3 lead = OnPassLine(p, along + Mathf.Max(450f, p.Speed * 2f));
            float groundY = Mathf.Max(p.GroundY, GroundBelow(lead + Vector3.up * 300f, you));
            // Higher far out on the approach, down to pass height over you,
            // then climbing away after the pass.
            float want = along < 0f
                ? p.PassH + Mathf.Clamp01((-along - 500f) / 1500f) * 90f
                : p.PassH + Mathf.Max(0f, along - 400f) * 0.22f;
            // Height above ground: 90 m extra from 2 km out, fading to pass height by 500 m before
            // the pass point. From 400 m past it the jet climbs 0.22 m per metre, so it is 220 m
            // up by 1.4 km past.
            lead.y = groundY + want;
            Vector3 o = (lead - p.Pos).normalized;
            float rateDeg = 18f;
            // Terrain avoidance uses a tight 10 m clearance and an 18 deg/s base rate. Speed stays
            // constant, with no Energy step.
            Avoid(p, you, ref o, ref rateDeg, 10f);
            Vector3 fwd = Vector3.RotateTowards(p.Vel.normalized, o, rateDeg * Mathf.Deg2Rad * dt, 0f);
            p.LastVel = p.Vel; p.Vel = fwd * p.Speed; p.Pos += p.Vel * dt;
            KeepAboveGround(p, you);
            // Once the jet passes BombAlong, bombs drop one every 0.16 s, so a stick of 6 spans
            // about 0.8 s.
            if (p.BombsLeft > 0 && along >= p.BombAlong && now >= p.NextDrop)
            {
                p.NextDrop = now + 0.16f;
                p.BombsLeft--;
                DropBomb(p.Pos - p.Parts.Root.transform.up * 1.5f, p.Vel * 0.97f, you);
            }
            // The flyby clip is scheduled once, within 6 s of the pass point; that is 1620 m out
            // at 270 m/s.
            if (!p.PassSound && along > -p.Speed * 6f) { p.PassSound = true; PassSound(p, you, now, along); }
            // The boom plays at the jet's sound source when there is one, otherwise at the jet.
            if (p.BoomAt > 0f && now >= p.BoomAt)
            {
                p.BoomAt = 0f;
                var boom = CustomSounds.Get("sonicboom");
                var at = p.Air?.Source;
                if (boom != null) Effects.PlayNow(boom, at != null ? at.position : p.Pos, 2.2f, 250f, 1f);
            }
            // Past 2.6 km beyond the pass point the jet is flagged Gone, and Tick removes it.
            if (along > 2600f) p.Gone = true;
        }

        private static void Weapons(Plane p, Vector3 you, float now)
        {
            // Air-to-air fire only, and none while on a ground attack.
            if (p.Attack > 0) return;
            Plane t = p.Target;
            if (t == null || t.Dead) return;
            Vector3 to = t.Pos - p.Pos;
            float dist = to.magnitude;
            float aspect = Vector3.Angle(p.Vel, to);
            // The gun fires within 1100 m with the target within 9 deg of the velocity, every
            // 2.2-3.8 s, in bursts of 0.7-1.2 s.
            if (now >= p.NextGun && dist < 1100f && aspect < 9f)
            {
                p.NextGun = now + UnityEngine.Random.Range(2.2f, 3.8f);
                float secs = UnityEngine.Random.Range(0.7f, 1.2f);
                // The aim lambda is read every frame of the burst. It leads the target by distance
                // / 1000 s, the flight time of a 1000 m/s round. Spread widens by 0.0006 per
                // degree off the nose.
                FireGun(() => GunMuzzle(p), () => t.Pos + t.Vel * (Vector3.Distance(p.Pos, t.Pos) / 1000f),
                    () => p.Vel, secs, 0.004f + aspect * 0.0006f);
                // Hit chance drops with distance and angle. Example: 520 m at 3 deg gives 0.68 -
                // 0.2 - 0.107 ≈ 0.37. A hit does 1 damage and lands after the round's flight time
                // plus half the burst, so three hits kill a fresh jet.
                float chance = Mathf.Clamp01(0.68f - dist / 2600f - aspect / 28f);
                if (UnityEngine.Random.value < chance) DelayedHit(t, 1, dist / 1000f + secs * 0.5f);
            }
            // Missiles fire at 400-2600 m within 30 deg, every 7-14 s, released 1.2 m below the
            // jet.
            if (now >= p.NextMissile && dist > 400f && dist < 2600f && aspect < 30f)
            {
                p.NextMissile = now + UnityEngine.Random.Range(7f, 14f);
                Launch(p.Pos - p.Parts.Root.transform.up * 1.2f, p.Vel, t, false, Vector3.zero);
                BattleAudio.Play(Sfx.MissileLaunchClip(), p.Pos, 1.5f, 150f, UnityEngine.Random.Range(0.9f, 1.1f));
            }
        }
        /// <summary>
        /// Hits are queued, and TickGuns applies them when due, even if the shooter has died by
        /// then.
        /// </summary>
        private static void DelayedHit(Plane t, int dmg, float delay) { PendingHits.Add((t, dmg, Time.time + delay)); }

        /// <summary>
        /// Starts a burst whose muzzle, aim and shooter velocity are lambdas read each frame, so
        /// the stream follows moving jets. groundY defaults to float.MinValue, which no tracer
        /// reaches, so air-to-air rounds never make ground impacts.
        /// </summary>
        public static void FireGun(System.Func<Vector3> muzzle, System.Func<Vector3> aim, System.Func<Vector3> shooterVel,
            float seconds, float spread, float groundY = float.MinValue)
        {
            EnsureMeshes();
            Gun gun = new Gun { Muzzle = muzzle, Aim = aim, ShooterVel = shooterVel, Until = Time.time + seconds, Spread = spread, GroundY = groundY };
            // Muzzle flash
            try
            {
                // The flash sphere, its light (which starts dark and is disabled in Perf.Lite) and
                // the gun smoke are built inside a try. A failure leaves them unset, and the burst
                // still fires.
                Vector3 m = muzzle();
                var fl = new GameObject("RadioStrike_MuzzleFlash"); fl.transform.position = m;
                fl.AddComponent<MeshFilter>().sharedMesh = _sphereMesh;
                var fr = fl.AddComponent<MeshRenderer>(); fr.sharedMaterial = _flashMat; fr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                gun.Flash = fl;
                var lt = fl.AddComponent<Light>(); if (Perf.Lite) lt.enabled = false; lt.type = LightType.Point; lt.color = new Color(1f, 0.75f, 0.4f); lt.range = 14f; lt.intensity = 0f; lt.shadows = LightShadows.None;
                gun.FlashLight = lt;
                gun.Smoke = Boom.GunSmoke(null, m);
            }
            catch { }
            Guns.Add(gun);
            // The muzzle is read again for the cannon sound; SafeEval returns the origin if the
            // lambda throws.
            Vector3 pos = SafeEval(muzzle);
            BattleAudio.Play(Sfx.CannonClip(), pos, 1.3f, 110f, UnityEngine.Random.Range(0.92f, 1.08f));
        }

        private static Vector3 SafeEval(System.Func<Vector3> f) { try { return f(); } catch { return Vector3.zero; } }

        /// <summary>
        /// Due hits are applied first. For each burst the lambdas are read; if any throws, now is
        /// forced to MaxValue so the burst ends this frame, then restored for the remaining guns.
        /// </summary>
        private static void TickGuns(float now)
        {
            for (int i = PendingHits.Count - 1; i >= 0; i--)
                if (now >= PendingHits[i].at) { Hit(PendingHits[i].target, PendingHits[i].dmg, false); PendingHits.RemoveAt(i); }
            for (int gi = Guns.Count - 1; gi >= 0; gi--)
            {
                Gun g = Guns[gi];
                Vector3 muzzle, aim, shooterVel;
                try { muzzle = g.Muzzle(); aim = g.Aim(); shooterVel = g.ShooterVel(); }
                catch { now = float.MaxValue; muzzle = aim = shooterVel = Vector3.zero; }
                if (now >= g.Until)
                {
                    if (g.Flash != null) UnityEngine.Object.Destroy(g.Flash);
                    Boom.Leave(g.Smoke, 3f);
                    Guns.RemoveAt(gi);
                    now = Time.time;   // (restore after a failed evaluation above)
                    continue;
                }
                Vector3 dir = (aim - muzzle).normalized;
                if (g.Flash != null)
                {
                    g.Flash.transform.SetPositionAndRotation(muzzle + dir * 0.6f, Quaternion.LookRotation(dir));
                    float fl = UnityEngine.Random.value;
                    // The flash flickers: about 30% of frames shrink it to nothing and dim the
                    // light to 0.5, and otherwise it scales with the random draw.
                    g.Flash.transform.localScale = fl < 0.3f ? Vector3.one * 0.001f : new Vector3(0.45f, 0.45f, 1.3f) * (0.7f + fl * 0.6f);
                    if (g.FlashLight != null) g.FlashLight.intensity = fl < 0.3f ? 0.5f : 5f * fl;
                }
                if (g.Smoke != null) { g.Smoke.transform.position = muzzle; g.Smoke.emission.rateOverTimeMultiplier = 40f; }
                // Rounds fire on a fixed 0.028 s clock from the burst's first frame, with catch-up
                // for long frames, so a 0.05 s frame fires one or two. The deadline is checked
                // first, so a 0.9 s burst fires about 32 rounds.
                while (now >= g.Next)
                {
                    g.Next = (g.Next > 0f ? g.Next : now) + 0.028f;   // ~35 rounds/s
                    Vector3 dev = (dir + UnityEngine.Random.insideUnitSphere * g.Spread).normalized;
                    // Each round leaves 2 m ahead, scattered by Spread, at 1000 m/s plus 90% of
                    // the shooter's velocity.
                    SpawnTracer(muzzle + dev * 2f, dev * 1000f + shooterVel * 0.9f, g.GroundY);
                }
            }
        }

        /// <summary>
        /// A tracer is a cube stretched to 5.5 m along its velocity, 0.11 m thick, alive for 2.2 s.
        /// </summary>
        private static void SpawnTracer(Vector3 at, Vector3 vel, float groundY)
        {
            GameObject go = new GameObject("RadioStrike_Tracer");
            go.AddComponent<MeshFilter>().sharedMesh = _tracerMesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = _tracerMat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(vel));
            go.transform.localScale = new Vector3(0.11f, 0.11f, 5.5f);
            Tracers.Add(new Tracer { Go = go, Pos = at, Vel = vel, Die = Time.time + 2.2f, GroundY = groundY });
        }

        private static void TickTracers(float now, float dt)
        {
            for (int i = Tracers.Count - 1; i >= 0; i--)
            {
                Tracer t = Tracers[i];
                if (t.Go == null || now > t.Die) { if (t.Go != null) UnityEngine.Object.Destroy(t.Go); Tracers.RemoveAt(i); continue; }
                t.Vel += Vector3.down * (9.81f * dt);
                t.Pos += t.Vel * dt;
                t.Go.transform.SetPositionAndRotation(t.Pos, Quaternion.LookRotation(t.Vel));
                // Rounds that fall to their ground height are removed, and 60% leave an impact
                // puff at that height.
                if (t.Pos.y <= t.GroundY)
                {
                    if (UnityEngine.Random.value < 0.6f) Boom.Impact(new Vector3(t.Pos.x, t.GroundY, t.Pos.z));
                    UnityEngine.Object.Destroy(t.Go);
                    Tracers.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------------
        // Flares: burning pellets ejected downward-back. A decoyed missile
        // locks on the flare instead of the jet.
        // ---------------------------------------------------------------
        private static void PopFlares(Vector3 at, Vector3 vel, Quaternion rot, Plane owner, int count)
        {
            // Everything runs inside a try, so a failure ends the salvo quietly. No more flares
            // are made once over 60 exist.
            try
            {
                EnsureMeshes();
                if (_flareMat == null) _flareMat = Fx.UnlitMaterial(new Color(1f, 0.95f, 0.82f));
                Vector3 right = rot * Vector3.right;
                Vector3 downBack = -(rot * Vector3.up);
                Vector3 backDir = -(rot * Vector3.forward);
                for (int i = 0; i < count; i++)
                {
                    if (Flares.Count > 60) break;
                    // Flares alternate sides 1.5 m out and are staggered back by i * 0.027 * speed
                    // metres, 5.4 m per flare at 200 m/s.
                    float side = i % 2 == 0 ? -1f : 1f;
                    GameObject go = new GameObject("RadioStrike_Flare"); go.AddComponent<MeshFilter>().sharedMesh = _sphereMesh;
                    var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = _flareMat; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    go.transform.localScale = Vector3.one * 0.7f;
                    var lt = go.AddComponent<Light>();
                    if (Perf.Lite) lt.enabled = false;
                    lt.type = LightType.Point; lt.color = new Color(1f, 0.9f, 0.7f); lt.range = 45f; lt.intensity = 4f; lt.shadows = LightShadows.None;
                    Vector3 p = at + backDir * (i * 0.09f * vel.magnitude * 0.3f) + right * (side * 1.5f);
                    // Each flare keeps 75% of the carrier's velocity, plus 30-45 m/s thrown down
                    // (in the jet's frame) and to its side and a random 6 m/s. It burns for 3-4.5
                    // s.
                    Flare f = new Flare { Go = go, Light = lt, Owner = owner, Pos = p,
                        Vel = vel * 0.75f + (downBack * 0.8f + right * (side * 0.7f)).normalized * UnityEngine.Random.Range(30f, 45f)
                            + UnityEngine.Random.insideUnitSphere * 6f, Die = Time.time + UnityEngine.Random.Range(3f, 4.5f) };
                    go.transform.position = p;
                    f.Trail = Boom.Trail(go.transform, Vector3.zero, false, 0.55f);
                    Flares.Add(f);
                }
                BattleAudio.Play(Sfx.MissileLaunchClip(), at, 0.6f, 60f, 2.1f);   // chaff/flare pop
            }
            catch { }
        }

        // Flares for a helicopter (not tied to any plane)
        public static void HeliFlares(Vector3 at, Vector3 vel, Quaternion rot) => PopFlares(at, vel, rot, null, UnityEngine.Random.Range(6, 10));

        /// <summary>
        /// Returns the nearest still-burning flare popped by the given plane, or null. Helicopter
        /// flares have no owner, so they are never returned, since only a missile's target plane is
        /// passed here.
        /// </summary>
        private static Flare FlareOf(Plane owner)
        {
            Flare best = null; float bd = float.MaxValue;
            foreach (Flare f in Flares) if (f.Owner == owner && f.Go != null && Time.time <= f.Die)
            { float d = (f.Pos - owner.Pos).sqrMagnitude; if (d < bd) { bd = d; best = f; } }
            return best;
        }

        /// <summary>
        /// Flares fall and lose 1.3 of their velocity per second to drag. In their last 0.6 s they
        /// shrink and dim linearly to nothing, and size and light flicker every frame.
        /// </summary>
        private static void TickFlares(float now, float dt)
        {
            for (int fi = Flares.Count - 1; fi >= 0; fi--)
            {
                Flare f = Flares[fi];
                if (f.Go == null || now > f.Die)
                {
                    Boom.Leave(f.Trail, 7f);
                    if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
                    Flares.RemoveAt(fi); continue;
                }
                f.Vel += Vector3.down * (9.81f * dt);
                f.Vel -= f.Vel * Mathf.Min(1f, 1.3f * dt);   // drag
                f.Pos += f.Vel * dt;
                float life = f.Die - now, flick = 0.75f + UnityEngine.Random.value * 0.5f;
                f.Go.transform.position = f.Pos;
                f.Go.transform.localScale = Vector3.one * 0.7f * flick * Mathf.Clamp01(life / 0.6f);
                if (f.Light != null) f.Light.intensity = 4f * flick * Mathf.Clamp01(life / 0.6f);
            }
        }

        // ---------------------------------------------------------------
        // Steered missiles: fast and agile while the motor burns, slower
        // after; a decoyed one chases a flare instead.
        // ---------------------------------------------------------------
        private static GameObject MakeRocketObject(out Transform glow, out Light light)
        {
            // Builds a missile: a capsule body laid along the forward axis and a flame sphere 1.7
            // m behind it with a point light. glow and light are returned so TickRockets can
            // flicker them and remove them at burnout.
            EnsureMeshes();
            var go = new GameObject("RadioStrike_AirMissile");
            var body = new GameObject("Body"); body.transform.SetParent(go.transform, false);
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.transform.localScale = new Vector3(0.25f, 1.5f, 0.25f);
            body.AddComponent<MeshFilter>().sharedMesh = _rocketMesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = _rocketMat;
            var flame = new GameObject("MotorFlame"); flame.transform.SetParent(go.transform, false);
            flame.transform.localPosition = new Vector3(0f, 0f, -1.7f);
            flame.transform.localScale = new Vector3(0.35f, 0.35f, 1.2f);
            flame.AddComponent<MeshFilter>().sharedMesh = _sphereMesh;
            flame.AddComponent<MeshRenderer>().sharedMaterial = _flashMat;
            glow = flame.transform;
            light = flame.AddComponent<Light>();
            if (Perf.Lite) light.enabled = false;
            light.type = LightType.Point; light.color = new Color(1f, 0.7f, 0.35f); light.range = 10f; light.intensity = 3f; light.shadows = LightShadows.None;
            return go;
        }

        /// <summary>
        /// Shared by air missiles (ground false, homing on target) and ground rockets (ground true,
        /// flying at aim).
        /// </summary>
        private static void Launch(Vector3 from, Vector3 shooterVel, Plane target, bool ground, Vector3 aim)
        {
            GameObject go = MakeRocketObject(out Transform glow, out Light light);
            // Air missiles leave along the shooter's heading (or toward the target if the shooter
            // is nearly still), only 50 m/s faster than the shooter; guidance then speeds them up.
            // Ground rockets leave at 380 m/s toward the aim plus 30% of the shooter's velocity.
            Vector3 dir = ground ? (aim - from).normalized
                : (shooterVel.sqrMagnitude > 1f ? shooterVel.normalized : (target.Pos - from).normalized);
            Vector3 v = ground ? shooterVel * 0.3f + dir * 380f : shooterVel + dir * 50f;
            // Ground rockets live 8 s with a 2.5 s motor; air missiles live 9 s with a 3.2 s
            // motor.
            Rocket rk = new Rocket { Go = go, Pos = from, Target = target, Ground = ground, Aim = aim,
                Glow = glow, Light = light, Vel = v, Die = Time.time + (ground ? 8f : 9f), BurnOut = Time.time + (ground ? 2.5f : 3.2f) };
            go.transform.SetPositionAndRotation(rk.Pos, Quaternion.LookRotation(rk.Vel));
            rk.Trail = Boom.Trail(go.transform, new Vector3(0f, 0f, -1.9f), false, ground ? 0.8f : 1f);
            if (!ground && target != null)
            {
                // 45% of air launches can be decoyed. The target pops flares 0.4-1.1 s later
                // unless it did so in the last 4 s, starts a 0.8-1.4 s jink, and its next random
                // jink is held off for 2.5 s.
                rk.Decoy = UnityEngine.Random.value < 0.45f;   // some launches get drawn off by the target's flares
                if (Time.time >= target.NextFlares) { target.FlaresAt = Time.time + UnityEngine.Random.Range(0.4f, 1.1f); target.NextFlares = Time.time + 4f; }
                target.NextJink = Time.time + 2.5f; target.JinkSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                target.JinkUntil = Time.time + UnityEngine.Random.Range(0.8f, 1.4f);
            }
            Rockets.Add(rk);
        }

        /// <summary>
        /// Public entry for ground rockets, with a higher-pitched launch sound than air missiles.
        /// </summary>
        public static void GroundRocket(Vector3 from, Vector3 shooterVel, Vector3 aim)
        {
            Launch(from, shooterVel, null, true, aim);
            BattleAudio.Play(Sfx.MissileLaunchClip(), from, 0.9f, 80f, UnityEngine.Random.Range(1.2f, 1.45f));
        }

        // Nearest live jet within range
        public static bool NearestJet(Vector3 from, float range, out Vector3 pos)
        {
            // Finds the closest live non-debris plane strictly inside range, transit jets
            // included. pos stays zero when none is found.
            pos = Vector3.zero;
            float best = range * range; bool found = false;
            foreach (Plane p in Planes)
            {
                if (p.Dead || p.Team < 0) continue;   // debris isn't a target
                float d2 = (p.Pos - from).sqrMagnitude;
                if (d2 < best) { best = d2; pos = p.Pos; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Fires an air missile at the nearest live non-debris plane within 2.6 km, and returns
        /// false without launching when there is none. Adding 80 m/s toward the target tilts the
        /// launch direction, since air missiles start along the given velocity.
        /// </summary>
        public static bool FireAtJet(Vector3 from, Vector3 shooterVel)
        {
            Plane best = null; float bd2 = 2600f * 2600f;
            foreach (Plane p in Planes) { if (p.Dead || p.Team < 0) continue; float d2 = (p.Pos - from).sqrMagnitude; if (d2 < bd2) { bd2 = d2; best = p; } }
            if (best == null) return false;
            Launch(from, shooterVel + ((best.Pos - from).normalized) * 80f, best, false, Vector3.zero);
            BattleAudio.Play(Sfx.MissileLaunchClip(), from, 1.4f, 120f, UnityEngine.Random.Range(0.9f, 1.05f));
            return true;
        }

        /// <summary>
        /// For each missile: handle burnout, steer (ground rockets toward the aim, air missiles
        /// toward a decoy flare or the target, otherwise free fall), move, then detonate if
        /// flagged. Once past Die, any missile bursts in the air where it is.
        /// </summary>
        private static void TickRockets(Vector3 you, float now, float dt)
        {
            for (int i = Rockets.Count - 1; i >= 0; i--)
            {
                Rocket rk = Rockets[i];
                if (rk.Go == null) { Rockets.RemoveAt(i); continue; }
                bool burning = now < rk.BurnOut;
                // At burnout the flame and light are destroyed once. The trail is cleared after
                // being handed off, so it is not handed off again.
                if (!burning && rk.Glow != null) { UnityEngine.Object.Destroy(rk.Glow.gameObject); rk.Glow = null; rk.Light = null;
                    Boom.Leave(rk.Trail, 6f); rk.Trail = null; }   // motor spent: the trail is left to fade
                else if (rk.Glow != null) { float f = 0.8f + UnityEngine.Random.value * 0.5f; rk.Glow.localScale = new Vector3(0.35f, 0.35f, 1.2f) * f; if (rk.Light != null) rk.Light.intensity = 3f * f; }
                bool dead = now > rk.Die;
                if (rk.Ground)
                {
                    // Ground rockets feel 30% of gravity and turn toward the aim at 6 deg/s.
                    rk.Vel += Vector3.down * (9.81f * 0.3f * dt);
                    rk.Vel = Vector3.RotateTowards(rk.Vel, (rk.Aim - rk.Pos).normalized * rk.Vel.magnitude, 6f * Mathf.Deg2Rad * dt, 0f);
                    // They explode on reaching the aim's height plus 0.3 m, or within 3 m of the
                    // aim, with a blast at the aim's height.
                    if (rk.Pos.y <= rk.Aim.y + 0.3f || (rk.Pos - rk.Aim).sqrMagnitude < 9f)
                    {
                        GroundBlast(new Vector3(rk.Pos.x, rk.Aim.y, rk.Pos.z), false);
                        Retire(rk); Rockets.RemoveAt(i); continue;
                    }
                }
                else
                {
                    // A decoyable missile asks for a flare every frame and homes on the target
                    // until one exists, since flares pop only after a delay.
                    if (!dead && rk.Decoy && rk.DecoyFlare == null && rk.Target != null) rk.DecoyFlare = FlareOf(rk.Target);
                    if (!rk.Ground && !dead && rk.DecoyFlare != null)   // missile lock: flare wins
                    {
                        // When its flare burns out, the missile loses both flare and target and
                        // falls unguided for the rest of its life.
                        if (rk.DecoyFlare.Go == null || now > rk.DecoyFlare.Die) { rk.DecoyFlare = null; rk.Decoy = false; rk.Target = null; }
                        else
                        {
                            Vector3 to = rk.DecoyFlare.Pos - rk.Pos;
                            float dist = to.magnitude;
                            // Getting within 12 m of the flare detonates the missile with no
                            // damage.
                            if (dist < 12f) dead = true;
                            else
                            {
                                // Speed moves toward 540 m/s at 320 m/s per second under power, or
                                // toward 300 m/s at 60 after burnout; from 250 m/s the motor
                                // reaches 540 in about 0.9 s. Flare chasing turns at 60 deg/s.
                                float spd = Mathf.MoveTowards(rk.Vel.magnitude, burning ? 540f : 300f, (burning ? 320f : 60f) * dt);
                                rk.Vel = Vector3.RotateTowards(rk.Vel.normalized, to / dist, 60f * Mathf.Deg2Rad * dt, 0f) * spd;
                            }
                        }
                    }
                    else if (!rk.Ground && !dead && rk.Target != null && !rk.Target.Dead)
                    {
                        Vector3 to = rk.Target.Pos - rk.Pos;
                        float dist = to.magnitude;
                        // Within 18 m the missile hits for 3, which kills a full-health jet
                        // outright.
                        if (dist < 18f) { Hit(rk.Target, 3, true); dead = true; }
                        else
                        {
                            float spd = Mathf.MoveTowards(rk.Vel.magnitude, burning ? 540f : 300f, (burning ? 320f : 60f) * dt);
                            Vector3 curDir = rk.Vel.normalized;
                            // Homing turns at 55 deg/s under power and 25 after burnout, less than
                            // half as fast.
                            Vector3 want = Vector3.RotateTowards(curDir, to / dist, (burning ? 55f : 25f) * Mathf.Deg2Rad * dt, 0f);
                            rk.Vel = want * spd;
                        }
                    }
                    else if (!rk.Ground) rk.Vel += Vector3.down * (9.81f * dt);
                }
                rk.Pos += rk.Vel * dt;
                rk.Go.transform.SetPositionAndRotation(rk.Pos, Quaternion.LookRotation(rk.Vel));
                // Any detonation flagged this frame, whether by timeout, flare or target, makes an
                // air burst and the small boom sound.
                if (dead) { Boom.Air(rk.Pos, 3.5f); PlayBoom(rk.Pos, false); Retire(rk); Rockets.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Removes a missile's object and hands its trail off with 6 s of linger.
        /// </summary>
        private static void Retire(Rocket rk)
        {
            Boom.Leave(rk.Trail, 6f);
            if (rk.Go != null) UnityEngine.Object.Destroy(rk.Go);
        }

        // --- iron bombs: clean mid-air drop; free fall on its own -------------------
        private static void DropBomb(Vector3 at, Vector3 vel, Vector3 you)
        {
            // Builds a free-falling bomb: a capsule body and two crossed fin plates made from
            // cubes whose colliders are destroyed. The ground height is probed once, from the
            // release point.
            EnsureMeshes();
            if (_bombMat == null) _bombMat = Missile.Paint(new Color(0.24f, 0.26f, 0.2f), 0.4f, 0.3f, Color.black);
            var go = new GameObject("RadioStrike_AirBomb");
            var body = new GameObject("Body"); body.transform.SetParent(go.transform, false);
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.transform.localScale = new Vector3(0.45f, 1.1f, 0.45f);
            body.AddComponent<MeshFilter>().sharedMesh = _rocketMesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = _bombMat;
            foreach (float a in new[] { 0f, 90f })
            {
                var fin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                var fc = fin.GetComponent<Collider>(); if (fc != null) UnityEngine.Object.Destroy(fc);
                fin.GetComponent<MeshRenderer>().sharedMaterial = _bombMat;
                fin.transform.SetParent(go.transform, false);
                fin.transform.localPosition = new Vector3(0f, 0f, -0.95f);
                fin.transform.localRotation = Quaternion.Euler(0f, 0f, a);
                fin.transform.localScale = new Vector3(0.9f, 0.04f, 0.5f);
            }
            BombDrop b = new BombDrop { Go = go, Pos = at, Vel = vel, GroundY = GroundBelow(at, you) };
            go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(vel));
            Bombs.Add(b);
        }

        /// <summary>
        /// Bombs fall under full gravity with 3% drag per second. On reaching the ground height
        /// probed at release, the ground is probed again from 30 m above the current spot, and the
        /// big blast uses that height, since the bomb has moved since release.
        /// </summary>
        private static void TickBombs(Vector3 you, float dt)
        {
            for (int i = Bombs.Count - 1; i >= 0; i--)
            {
                BombDrop b = Bombs[i];
                if (b.Go == null) { Bombs.RemoveAt(i); continue; }
                b.Vel += Vector3.down * (9.81f * dt);
                b.Vel *= 1f - 0.03f * dt;   // mild drag
                b.Pos += b.Vel * dt;
                b.Go.transform.SetPositionAndRotation(b.Pos, Quaternion.LookRotation(b.Vel));
                if (b.Pos.y <= b.GroundY + 0.3f)
                {
                    float gy = GroundBelow(b.Pos + Vector3.up * 30f, you);
                    GroundBlast(new Vector3(b.Pos.x, gy, b.Pos.z), true);
                    UnityEngine.Object.Destroy(b.Go);
                    Bombs.RemoveAt(i);
                }
            }
        }

        // ---------------------------------------------------------------
        // Public hooks
        // ---------------------------------------------------------------
        public static void GroundBlast(Vector3 at, bool big)
        {
            // Public blast: big blasts pass 6 and 10 to Boom.Ground, small ones 3.5 and 5, each
            // with a matching boom sound.
            Boom.Ground(at, big ? 6f : 3.5f, big ? 10f : 5f);
            PlayBoom(at, big);
        }

        /// <summary>
        /// Uses the close clip within 70 m of the player's head, and the far clip otherwise,
        /// including when there is no head. Big blasts play at 1.5 volume.
        /// </summary>
        private static void PlayBoom(Vector3 at, bool big)
        {
            Transform head = BoneLib.Player.Head;
            float d = head != null ? (head.position - at).magnitude : 999f;
            var clip = CustomSounds.Get(d < 70f ? "artyclose" : "artyfar");
            if (clip != null) BattleAudio.Play(clip, at, big ? 1.5f : 1f, 60f, UnityEngine.Random.Range(0.9f, 1.1f));
        }

        // A gun burst at a ground point
        public static void Strafe(System.Func<Vector3> muzzle, Vector3 aim, System.Func<Vector3> shooterVel, float seconds)
        {
            // The aim point is fixed. Each frame's aim is jittered within 5 m, and tracers burst
            // at the aim's height.
            FireGun(muzzle, () => aim + RandomFlat(5f), shooterVel, seconds, 0.008f, aim.y);
        }

        /// <summary>
        /// Ignores planes that are already dead or have no model. Health starts at 3. A surviving
        /// hit attaches a light smoke trail once; a lethal one turns the plane into a falling wreck
        /// that Fall handles.
        /// </summary>
        private static void Hit(Plane t, int damage, bool missile)
        {
            if (t == null || t.Dead || t.Parts?.Root == null) return;
            t.Health -= damage;
            Boom.Air(t.Pos, missile ? 2f : 1.2f);
            if (t.Health > 0) { if (t.Smoke == null) t.Smoke = Boom.Trail(t.Parts.Root.transform, new Vector3(0f, 0f, -t.Parts.Length * 0.3f), true, 0.7f); return; }
            t.Dead = true; t.DeadSince = Time.time;
            t.MidAirBlast = missile && UnityEngine.Random.value < 0.4f;   // a good missile hit often takes the whole thing with it
            foreach (var ps in new[] { t.VaporL, t.VaporR }) if (ps != null) ps.emission.rateOverTimeMultiplier = 0f;
            // The wreck spins at 120-260 deg/s about its axis, in a random direction.
            t.RollSpin = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(120f, 260f);
            if (t.Transit) { t.MidAirBlast = false; t.Vel = t.Vel * 0.8f + Vector3.down * 35f; }   // overfliers tumble out where they are
            // The pilot punches out a moment after the kill, unless the airframe blows up around him.
            if (!t.MidAirBlast && t.Team >= 0) t.EjectAt = Time.time + UnityEngine.Random.Range(0.6f, 1.8f);
            // The dive scream is set up before the big burst.
            DiveScream(t);
            Boom.Air(t.Pos, missile ? 7f : 4f);
            PlayBoom(t.Pos, true);
            Boom.Leave(t.Smoke, 8f);   // the light trail becomes the long kill-haze
            t.Smoke = Boom.Trail(t.Parts.Root.transform, new Vector3(0f, 0f, -t.Parts.Length * 0.3f), true, 1.3f);
            t.Fire = Boom.Flames(t.Parts.Root.transform, new Vector3(0f, 0f, -t.Parts.Length * 0.2f), 1f);
            // Engine flames are hidden and the engine glow turns orange.
            foreach (Transform ft in t.Parts.Flames) if (ft != null) ft.gameObject.SetActive(false);
            if (t.Parts.Glow != null) t.Parts.Glow.color = new Color(1f, 0.45f, 0.1f);   // afterburner lit to the end
        }

        // Hissing jet scream on going down: the existing fly-by clip, pinned to the
        // airframe, played back so it peaks on the ground — whoosh up to the peak volume in a dive, then the
        // crash sound follows. Only within 900 m of you.
        private static void DiveScream(Plane p)
        {
            // Everything runs inside a try, so a failure just skips the scream. The clip is
            // attached to the model root and goes away with the airframe.
            try
            {
                Transform head = BoneLib.Player.Head;
                if (head == null || p.Parts?.Root == null || Vector3.Distance(head.position, p.Pos) > 900f) return;
                int sel = UnityEngine.Random.Range(0, FlybyPeaks.Length);
                var clip = CustomSounds.Get("jetfly" + (sel + 1));
                if (clip == null) return;
                // Height above the ground, at least 5 m.
                float aglNow = Mathf.Max(5f, p.Pos.y - MapScan.Ground(p.Pos, head.position.y - 1.7f));
                float vy = Mathf.Max(0f, -p.Vel.y), g = 9.81f * 1.6f;
                // Fall time solves agl = vy * t + g * t² / 2 with the same 1.6 g that Fall uses.
                // Fall also adds drag, so this is an estimate. Example: 100 m up, sinking at 50
                // m/s, gives (-50 + sqrt(2500 + 3139)) / 15.7 ≈ 1.6 s.
                float dive = (-vy + Mathf.Sqrt(vy * vy + 2f * g * aglNow)) / g;
                var src = p.Parts.Root.AddComponent<AudioSource>();
                src.clip = clip; src.playOnAwake = false; src.priority = 30; src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic; src.minDistance = 70f; src.maxDistance = 3000f;
                src.dopplerLevel = 0.5f; src.spread = 30f;
                src.volume = Mathf.Clamp01(Settings.Volume.Value);
                // Playback starts at the peak time minus the fall time, so the peak lands at
                // impact, clamped to the clip. Example: a 5.5 s peak and a 1.6 s fall start 3.9 s
                // in. A fall longer than the peak starts at 0 and peaks before impact.
                src.time = Mathf.Clamp(FlybyPeaks[sel] - dive, 0f, clip.length - 0.5f);
                src.pitch = 0.9f;
                src.Play();
                // Fall ramps pitch and volume over DiveLen, which is at least 0.5 s.
                p.DiveSrc = src; p.DiveStart = Time.time; p.DiveLen = Mathf.Max(0.5f, dive);
            }
            catch { }
        }

        // Grounded wreckage that actually reads as an aircraft down on the dirt:
        // flung debris, a fire burning for a while and a tall smoke column
        private static void Wreck(Vector3 at, Vector3 vel)
        {
            // Runs inside a try, so a failed effect is skipped. Four debris cubes are thrown up at
            // 15-30 m/s with a quarter of the slide speed, and the bonfire is set to stop after
            // 18-30 s.
            try
            {
                Vector3 slide = vel.WithY(0f);
                for (int i = 0; i < 4; i++) Debris(at + Vector3.up * 2f, slide * 0.25f + UnityEngine.Random.insideUnitSphere * 25f + Vector3.up * UnityEngine.Random.Range(15f, 30f), UnityEngine.Random.Range(1.2f, 2.4f));
                ParticleSystem bonfire = Boom.Flames(null, at + Vector3.up * 0.8f, 1.6f);   // in-place emitter
                if (bonfire != null) Burning.Add((bonfire, Time.time + UnityEngine.Random.Range(18f, 30f)));
                Boom.Column(at, 1.4f, 30f);
            }
            catch { }
        }

        // Still-burning wrecks fade out after a while, same as the ground kills
        private static readonly List<(ParticleSystem ps, float stopAt)> Burning = new List<(ParticleSystem, float)>();
        /// <summary>
        /// Each bonfire that has expired or vanished is handed to Boom.Leave with 2 s and dropped
        /// from the list.
        /// </summary>
        private static void TickBurning(float now)
        {
            for (int i = Burning.Count - 1; i >= 0; i--) if (Burning[i].ps == null || now > Burning[i].stopAt) { Boom.Leave(Burning[i].ps, 2f); Burning.RemoveAt(i); }
        }

        // ---------------------------------------------------------------
        // Skids: a jet hitting the dirt fast at a shallow angle doesn't just
        // crater — the airframe slides along the ground, slowing by
        // 38 + 0.08·v m/s², throwing earth and debris the whole way, then ends
        // in the usual crater + flash + wreck once it slows down, runs into a
        // wall, or after 6 seconds.
        // ---------------------------------------------------------------
        private static void StartSkid(Plane p, Vector3 at, Vector3 you, float now)
        {
            // Turns a crash into a slide. The airframe keeps 45-60% of its horizontal speed and
            // yaws at 15-60 deg/s either way. The dive scream stops, and a ground hit with debris
            // marks touchdown.
            p.Skidding = true; p.SkidStart = now; p.SkidGround = at.y;
            Vector3 v = p.Vel.WithY(0f);
            p.SkidVel = v * UnityEngine.Random.Range(0.45f, 0.6f);
            p.SkidYaw = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;   // nose keeps whatever heading it had, wings-level roll is gone
            p.SkidYawRate = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(15f, 60f);
            p.Pos = at;
            if (p.DiveSrc != null) { p.DiveSrc.Stop(); p.DiveSrc = null; }
            Boom.Ground(at, 4.5f, 6f);
            for (int i = 0; i < 3; i++) Debris(at + Vector3.up * 1.5f, p.SkidVel * 0.8f + UnityEngine.Random.insideUnitSphere * 20f + Vector3.up * UnityEngine.Random.Range(10f, 25f), UnityEngine.Random.Range(0.8f, 1.8f));
            // Low-pass the crash sound: the farther away, the bassier the thud
            var crashClip = CustomSounds.Get("groundcrash");
            if (crashClip != null)
            {
                var snd = new GameObject("RadioStrike_CrashSound");
                snd.transform.position = at;
                var src = snd.AddComponent<AudioSource>();
                src.clip = crashClip; src.playOnAwake = false; src.priority = 25; src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic; src.minDistance = 70f; src.maxDistance = 3000f;
                src.dopplerLevel = 0f;
                // Full-range close by, bassier when it happens further off
                src.volume = Mathf.Clamp01(Settings.Volume.Value);
                var lp = snd.AddComponent<AudioLowPassFilter>();
                float dist = (at - you).magnitude;
                // The low-pass cutoff falls with distance: 22000 Hz up to 60 m, about 2.8 kHz at
                // 600 m, and the 900 Hz floor near 2.1 km.
                lp.cutoffFrequency = Mathf.Clamp(22000f * Mathf.Pow(60f / Mathf.Max(60f, dist), 0.9f), 900f, 22000f);
                src.Play();
                // The sound object destroys itself after the clip plus 0.5 s, and Skid moves it
                // along with the wreck.
                UnityEngine.Object.Destroy(snd, crashClip.length + 0.5f);
                p.CrashSnd = snd;
            }
            // Skid repositions the dust wash and scales it with speed.
            p.SkidDust = Boom.Wash();
        }

        // Returns true when the skid ends (snap to the normal explosion)
        private static bool Skid(Plane p, Vector3 you, float now, float dt)
        {
            // Advances a slide by one frame and returns true when it ends. Deceleration is 38 +
            // 0.08 v m/s²; from 130 m/s that reaches the 10 m/s stop in about 2.8 s.
            float skid = now - p.SkidStart;
            float v = p.SkidVel.magnitude;
            v = Mathf.Max(0f, v - (38f + v * 0.08f) * dt);
            Vector3 dir = v > 0.1f ? p.SkidVel / p.SkidVel.magnitude : Vector3.forward;
            p.SkidVel = dir * v;
            p.Pos += p.SkidVel * dt;
            bool hitWall = false;
            if (now >= p.NextGroundCheck)
            {
                p.NextGroundCheck = now + 0.08f;
                // Every 0.08 s the ground is probed again, 40 m down from 4 m above the last
                // ground, with layer 8 masked out and triggers ignored.
                if (UnityEngine.Physics.Raycast(new Vector3(p.Pos.x, p.SkidGround + 4f, p.Pos.z), Vector3.down, out var hit, 40f, ~(1 << 8), QueryTriggerInteraction.Ignore))
                    p.SkidGround = hit.point.y;
                // Above 5 m/s, a ray 1.2 m up looks ahead 4 m or 0.1 s of travel, whichever is
                // longer. A surface steeper than 60 deg (normal.y < 0.5) counts as a wall.
                if (v > 5f && UnityEngine.Physics.Raycast(new Vector3(p.Pos.x, p.SkidGround + 1.2f, p.Pos.z), dir, out var wall, Mathf.Max(4f, v * 0.1f), ~(1 << 8), QueryTriggerInteraction.Ignore))
                    hitWall = wall.normal.y < 0.5f;
            }
            // The airframe rides 0.9 m up and bounces up to 0.5 m, less once it slows below 80
            // m/s. The yaw spin also fades below 40 m/s.
            p.Pos.y = p.SkidGround + 0.9f + Mathf.Abs(Mathf.Sin(skid * 9f)) * 0.5f * Mathf.Clamp01(v / 80f);
            p.SkidYaw += p.SkidYawRate * dt * Mathf.Clamp01(v / 40f);
            Quaternion rot = Quaternion.Euler(-4f + Mathf.Sin(skid * 13f) * 3f, p.SkidYaw, p.Roll * 0.05f + Mathf.Sin(skid * 7f) * 6f);
            p.Parts.Root.transform.SetPositionAndRotation(p.Pos, rot);
            p.Air?.Update(now);
            Record(p, now);
            if (p.CrashSnd != null) p.CrashSnd.transform.position = p.Pos;
            // Dust emission scales from 30 to 260 as speed goes from 0 to 90 m/s.
            if (p.SkidDust != null) { p.SkidDust.transform.position = new Vector3(p.Pos.x, p.SkidGround + 0.3f, p.Pos.z); p.SkidDust.emission.rateOverTimeMultiplier = Mathf.Lerp(30f, 260f, Mathf.Clamp01(v / 90f)); }
            // Dirt impacts appear every 0.05 s above 8 m/s, somewhere behind the airframe; debris
            // is thrown every 0.12-0.3 s above 15 m/s.
            if (now >= p.NextSkidFx && v > 8f)
            {
                p.NextSkidFx = now + 0.05f;
                Vector3 behind = (-dir) * UnityEngine.Random.Range(0f, p.Parts.Length * 0.6f);
                Boom.Impact(new Vector3(p.Pos.x, p.SkidGround, p.Pos.z) + behind + UnityEngine.Random.insideUnitSphere.WithY(0f) * 3f);
            }
            if (now >= p.NextSkidDebris && v > 15f)
            {
                p.NextSkidDebris = now + UnityEngine.Random.Range(0.12f, 0.3f);
                Debris(p.Pos + Vector3.up * 1f, p.SkidVel * UnityEngine.Random.Range(0.4f, 0.9f) + UnityEngine.Random.insideUnitSphere * 14f + Vector3.up * UnityEngine.Random.Range(6f, 18f), UnityEngine.Random.Range(0.4f, 1.3f));
            }
            // The slide ends below 10 m/s, at a wall or after 6 s. It ends with the full crash:
            // ground and air blasts, the boom, a wreck, and the crash sound faded out over 2.5 s
            // rather than cut.
            if (v < 10f || hitWall || skid > 6f)
            {
                Vector3 at = new Vector3(p.Pos.x, p.SkidGround, p.Pos.z);
                Boom.Ground(at, 8f, 25f);
                Boom.Air(at + Vector3.up * 3f, 8f);
                PlayBoom(at, true);
                Wreck(at, p.SkidVel);
                Boom.Leave(p.SkidDust, 3f); p.SkidDust = null;
                if (p.CrashSnd != null)
                {
                    var cs = p.CrashSnd.GetComponent<AudioSource>();
                    if (cs != null) Fading.Add((cs, now, 2.5f));
                    p.CrashSnd = null;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sources fading out, with their start time and fade length.
        /// </summary>
        private static readonly List<(AudioSource src, float start, float len)> Fading = new List<(AudioSource, float, float)>();
        private static void TickFading(float now)
        {
            for (int i = Fading.Count - 1; i >= 0; i--)
            {
                var f = Fading[i];
                if (f.src == null) { Fading.RemoveAt(i); continue; }
                // Volume fades linearly from the volume setting to zero, and the source's object
                // is destroyed at the end.
                float t = (now - f.start) / f.len;
                if (t >= 1f) { UnityEngine.Object.Destroy(f.src.gameObject); Fading.RemoveAt(i); continue; }
                f.src.volume = Mathf.Clamp01(Settings.Volume.Value) * (1f - t);
            }
        }

        /// <summary>
        /// Steps a dead plane or debris cube; true means it is finished and Tick should remove it.
        /// A missing model ends it at once, and a skidding plane goes to Skid.
        /// </summary>
        private static bool Fall(Plane p, Vector3 you, float now, float dt)
        {
            if (p.Parts.Root == null) return true;
            if (p.Skidding) return Skid(p, you, now, dt);
            if (p.DiveSrc != null)   // hiss builds as the airframe steepens into the dive
            {
                // The dive hiss rises in pitch from 0.9 to 1.28 with the square of progress, so
                // most of the rise comes near the end.
                float f = Mathf.Clamp01((now - p.DiveStart) / p.DiveLen);
                p.DiveSrc.pitch = Mathf.Lerp(0.9f, 1.28f, f * f);
                p.DiveSrc.volume = Mathf.Clamp01(Mathf.Lerp(0.8f, 1f, f) * Settings.Volume.Value);
            }
            p.Air?.Update(now);
            // Falling uses 1.6 g and 8% drag per second.
            p.Vel += Vector3.down * (9.81f * 1.6f * dt);
            p.Vel *= 1f - 0.08f * dt;
            p.Pos += p.Vel * dt;
            Record(p, now);
            p.Roll += p.RollSpin * dt;
            Vector3 fwd = p.Vel.normalized;
            p.Parts.Root.transform.SetPositionAndRotation(p.Pos, Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(0f, 0f, p.Roll));
            // Ejection happens once, at EjectAt, from a point a quarter of the length ahead of the
            // root. Debris never ejects.
            if (!p.Ejected && now >= p.EjectAt && p.Team >= 0)   // debris has no pilot
            { p.Ejected = true; Chute.Eject(p.Pos + p.Parts.Root.transform.forward * p.Parts.Length * 0.25f, p.Vel, p.Parts.Root.transform.up); }

            // A mid-air blast goes off 0.25 s after death: a big burst and three debris cubes
            // sized at 30% of the length, and the plane is done without reaching the ground.
            if (p.MidAirBlast && now - p.DeadSince > 0.25f)
            {
                p.MidAirBlast = false;
                Boom.Air(p.Pos, 10f);
                PlayBoom(p.Pos, true);
                for (int i = 0; i < 3; i++) Debris(p.Pos, p.Vel * 0.6f + UnityEngine.Random.insideUnitSphere * 40f, p.Parts.Length * 0.3f);
                return true;
            }

            float ground = GroundBelow(p.Pos, you);
            // The fall ends on ground contact within 1 m, or 30 s after death if the plane never
            // lands.
            if (p.Pos.y <= ground + 1f || now - p.DeadSince > 30f)
            {
                Vector3 spot = new Vector3(p.Pos.x, ground, p.Pos.z);
                // A fast, shallow impact near you may turn into a skid along the ground
                Vector3 flat = p.Vel.WithY(0f);
                float vh = flat.magnitude;
                // A skid needs more than 70 m/s of horizontal speed and a descent rate under 1.3
                // times that (shallower than about 52 deg), within 900 m of the player, and only
                // for fighters.
                bool shallow = vh > 70f && -p.Vel.y < vh * 1.3f;
                if (p.Team >= 0 && shallow
                    && (spot - you).magnitude < 900f
                    && UnityEngine.Random.value < (p.Doomed ? 0.7f : 0.45f))  // a doomed lead skids more often
                { StartSkid(p, spot, you, now); return false; }
                // Debris gets a smaller blast (3 and 8) than a jet (7 and 25). Fighter wrecks are
                // left only within 1.2 km.
                Boom.Ground(spot, p.Team < 0 ? 3f : 7f, p.Team < 0 ? 8f : 25f);
                PlayBoom(spot, true);
                if (p.DiveSrc != null) { p.DiveSrc.Stop(); p.DiveSrc = null; }   // blast takes over
                if (p.Team >= 0 && (spot - you).magnitude < 1200f) Wreck(spot, p.Vel);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ground height under pos, with the floor at 1.7 m below the player's head.
        /// </summary>
        private static float GroundBelow(Vector3 pos, Vector3 you)
            => MapScan.Ground(pos, you.y - 1.7f);

        /// <summary>
        /// A cube registered as a dead plane with team -1. Fall drops, spins and lands it like a
        /// wreck, but with no pilot, no skid and a small blast. Length is set to the cube size, so
        /// effects scale with it.
        /// </summary>
        private static void Debris(Vector3 at, Vector3 vel, float size)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var col = g.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
            if (_wreckMat == null) _wreckMat = Missile.Paint(new Color(0.18f, 0.18f, 0.19f), 0.3f, 0.4f, Color.black);
            g.GetComponent<MeshRenderer>().sharedMaterial = _wreckMat;
            g.transform.position = at; g.transform.localScale = new Vector3(size, size * 0.25f, size * 0.6f);
            Plane fake = new Plane { Parts = new FighterModel.Parts { Root = g, Length = size }, Team = -1, Pos = at, Vel = vel, Dead = true,
                DeadSince = Time.time, RollSpin = UnityEngine.Random.Range(-400f, 400f) };
            fake.Smoke = Boom.Trail(g.transform, Vector3.zero, true, 0.8f);
            fake.Fire = Boom.Flames(g.transform, Vector3.zero, 0.6f);
            Planes.Add(fake);   // dies normally after 30s or hitting the ground
        }

        private static void EnsureMeshes()
        {
            // Borrows each primitive's mesh by creating a temporary object and destroying it, then
            // creates the shared materials. Each item is checked on its own, so anything missing
            // is rebuilt.
            if (_tracerMesh == null) { var g = GameObject.CreatePrimitive(PrimitiveType.Cube); _tracerMesh = g.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.Destroy(g); }
            if (_rocketMesh == null) { var g = GameObject.CreatePrimitive(PrimitiveType.Capsule); _rocketMesh = g.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.Destroy(g); }
            if (_sphereMesh == null) { var g = GameObject.CreatePrimitive(PrimitiveType.Sphere); _sphereMesh = g.GetComponent<MeshFilter>().sharedMesh; UnityEngine.Object.Destroy(g); }
            if (_tracerMat == null) _tracerMat = Fx.UnlitMaterial(new Color(1f, 0.88f, 0.55f));
            if (_flashMat == null) _flashMat = Fx.UnlitMaterial(new Color(1f, 0.8f, 0.45f));
            if (_rocketMat == null) _rocketMat = Missile.Paint(new Color(0.85f, 0.86f, 0.87f), 0.5f, 0.3f, Color.black);
        }

        /// <summary>
        /// Hands a plane's particle effects off with short lingers (smoke gets trailLinger + 6 s),
        /// destroys the model and releases its sound with 12 s.
        /// </summary>
        private static void Remove(Plane p, float trailLinger)
        {
            Boom.Leave(p.Smoke, trailLinger + 6f);
            Boom.Leave(p.Fire, 1.5f);
            Boom.Leave(p.VaporL, 1f); Boom.Leave(p.VaporR, 1f);
            Boom.Leave(p.SkidDust, 2f);
            if (p.Parts?.Root != null) UnityEngine.Object.Destroy(p.Parts.Root);
            p.Air?.Release(12f);
        }

        /// <summary>
        /// Tears down every list and effect system at once. The next helicopter is deferred 20 s
        /// after the reset.
        /// </summary>
        public static void Clear()
        {
            foreach (Plane p in Planes) Remove(p, 0);
            Planes.Clear();
            foreach (Tracer t in Tracers) if (t.Go != null) UnityEngine.Object.Destroy(t.Go);
            Tracers.Clear();
            foreach (Rocket rk in Rockets) Retire(rk);
            Rockets.Clear();
            foreach (BombDrop b in Bombs) if (b.Go != null) UnityEngine.Object.Destroy(b.Go);
            Bombs.Clear();
            foreach (Gun g in Guns)
            {
                if (g.Flash != null) UnityEngine.Object.Destroy(g.Flash);
                if (g.Smoke != null) UnityEngine.Object.Destroy(g.Smoke.gameObject);
            }
            Guns.Clear();
            PendingHits.Clear();
            Boom.Clear(); Heli.Clear(); BattleAudio.Clear();
            foreach (Flare f in Flares)
            {
                if (f.Go != null) UnityEngine.Object.Destroy(f.Go);
                if (f.Trail != null) UnityEngine.Object.Destroy(f.Trail.gameObject);
            }
            Flares.Clear();
            Chute.Clear();
            foreach (var burn in Burning) if (burn.ps != null) UnityEngine.Object.Destroy(burn.ps.gameObject);
            Burning.Clear();
            _nextHeli = Time.time + 20f;
        }

        /// <summary>
        /// Live flares; PopFlares stops adding once more than 60 exist.
        /// </summary>
        private static readonly List<Flare> Flares = new List<Flare>();
        /// <summary>
        /// Seconds into each jetfly clip where its peak sits, in clip order. The array length sets
        /// how many clips are drawn from.
        /// </summary>
        private static readonly float[] FlybyPeaks = { 5.5f, 5.5f, 5.5f, 3.9f, 5.5f, 2.7f, 5.5f, 3.2f };

        /// <summary>
        /// All state for one flying object: a fighter, transit jet, falling kill or debris cube.
        /// Timers are absolute game times compared against Time.time.
        /// </summary>
        private sealed class Plane
        {
            public FighterModel.Parts Parts;
            public int Team;              // -1 = debris fakes
            public Vector3 Pos, Vel;
            public Quaternion Rot = Quaternion.identity;
            public float Speed;
            /// <summary>
            /// Gun hits take 1 and missiles take 3.
            /// </summary>
            public int Health = 3;
            public Plane Target;
            public bool Dead;
            public float DeadSince, NextGun, NextMissile, NextJink;
            public float JinkSide, JinkUntil, Roll, RollSpin;
            public Vector3 LastVel;
            public AirSound Air;
            public ParticleSystem Smoke, Fire;
            /// <summary>
            /// Starts far in the past, so the first flyby check is not blocked.
            /// </summary>
            public float LastFlyby = -100f;

            // Ground-attack passes
            public int Attack;             // 0 none, 1 ingress, 2 pass, 3 climb-out, 4 low-pass run-in, 5 low pass
            public Vector3 AttackAt;
            public float NextAttack;
            public float NextDrop, NextStrafe;
            public int Ordnance;
            public bool UseRockets;

            // Low passes: straight at the player on the deck
            public int Prio = -1;          // current audio priority
            public Vector3 PassDir, PassPoint;
            public float PassH;
            public bool PassRoll, PassSound;

            // Patrol, terrain, crash and transit state
            public Vector3 AnchorOff;
            public bool Low;
            public float MinH, MaxH;
            public float GroundY, NextGroundCheck, DiveStart, DiveLen;
            public AudioSource DiveSrc;
            public bool Skidding, Ejected;
            public Plane Hunter;
            public bool Doomed, MidAirBlast, HunterFired, Transit, Supersonic, Gone;
            public int BombsLeft;
            /// <summary>
            /// FlaresAt and EjectAt start at MaxValue, so neither fires until it is scheduled.
            /// </summary>
            public float BombAlong, BoomAt, SkidStart, SkidYawRate, NextSkidFx, NextSkidDebris, SkidGround, FlaresAt = float.MaxValue, NextFlares, CircleDir = 1f, CircleAlt = 300f, NextReverse, Phase, EjectAt = float.MaxValue;
            public ParticleSystem VaporL, VaporR, SkidDust;
            public GameObject CrashSnd;
            public float SkidYaw;
            public Vector3 SkidVel;
            /// <summary>
            /// Recent (time, position, velocity) samples, oldest first, which Sample reads for
            /// audio.
            /// </summary>
            public readonly List<(float t, Vector3 pos, Vector3 vel)> Trail = new List<(float, Vector3, Vector3)>();
        }
        /// <summary>
        /// Every active plane, including falling kills and debris.
        /// </summary>
        private static readonly List<Plane> Planes = new List<Plane>();

        /// <summary>
        /// A single gun round. GroundY defaults to float.MinValue, so it never impacts.
        /// </summary>
        private sealed class Tracer { public GameObject Go; public Vector3 Pos, Vel; public float Die, GroundY = float.MinValue; }
        private static readonly List<Tracer> Tracers = new List<Tracer>();

        /// <summary>
        /// Either a ground rocket flying to Aim, or an air missile homing on Target or DecoyFlare.
        /// </summary>
        private sealed class Rocket
        {
            public GameObject Go; public Vector3 Pos, Vel; public Plane Target; public float Die, BurnOut;
            public ParticleSystem Trail; public Transform Glow; public Light Light;
            public bool Ground; public Vector3 Aim;
            public bool Decoy; public Flare DecoyFlare;
        }
        private static readonly List<Rocket> Rockets = new List<Rocket>();

        /// <summary>
        /// Owner is the plane that popped the flare, or null for helicopter flares.
        /// </summary>
        private sealed class Flare
        {
            public GameObject Go; public Light Light; public Vector3 Pos, Vel;
            public float Die; public ParticleSystem Trail; public Plane Owner;
        }

        /// <summary>
        /// A free-falling bomb; GroundY is the height at which it detonates.
        /// </summary>
        private sealed class BombDrop { public GameObject Go; public Vector3 Pos, Vel; public float GroundY; }
        private static readonly List<BombDrop> Bombs = new List<BombDrop>();

        /// <summary>
        /// An active burst: Until ends it, and Next is when the next round fires.
        /// </summary>
        private sealed class Gun
        {
            public Func<Vector3> Muzzle, Aim, ShooterVel;
            public float Until, Next, Spread;
            public GameObject Flash;
            public Light FlashLight;
            public ParticleSystem Smoke;
            public float GroundY = float.MinValue;
            public bool Alive = true;
        }
        private static readonly List<Gun> Guns = new List<Gun>();
        private static readonly List<Vector3> RecentSpots = new List<Vector3>();   // where recent ground attacks went, so new ones avoid them
        /// <summary>
        /// Queued gun hits, each with its target, damage and due time.
        /// </summary>
        private static readonly List<(Plane target, int dmg, float at)> PendingHits = new List<(Plane, int, float)>();
    }
}
