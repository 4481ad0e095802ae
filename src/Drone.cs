/*
 * Spawns, flies and removes enemy drones every frame from Tick, and keeps them matched across a
 * lobby. Tick first drains the network messages that the Receive methods queued. It then may spawn
 * a new drone of its own on a random timer and steps each drone with Fly, Falling or TickRemote.
 * On the host it also broadcasts state every 0.08 s and a heartbeat every 2 s. Gunshots (hooked in
 * Patch), punches and thrown objects lead to Hurt, ShotDown, BlowUp and Detonate, while clients
 * pass hits on mirrored drones to the host. The shared Drones list holds both kinds of drone, told
 * apart by Remote.
 */
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RadioStrike {
    // Hostile FPV drones. Each one appears a few hundred metres away, flies in
    // low, dives at its target and detonates. They can be shot, punched or hit
    // by thrown objects. In a lobby the host flies them and the others mirror.
    internal static class Drone {
        /// <summary>
        /// Target value meaning the local player rather than a lobby player id; PickTarget,
        /// TargetPos and Send all fall back to it.
        /// </summary>
        private const byte Local = 255;
        /// <summary>
        /// Time.time when Tick may next roll a spawn; Clear pushes it 20 s ahead.
        /// </summary>
        private static float _nextSpawn;
        /// <summary>
        /// Host's next state broadcast time.
        /// </summary>
        private static float _nextState;
        /// <summary>
        /// Host's next heartbeat time.
        /// </summary>
        private static float _nextBeat;
        /// <summary>
        /// Set by SendNow so a hand-sent drone survives while the FpvDrones setting is off; Tick
        /// clears it once Drones is empty.
        /// </summary>
        private static bool _manual;
        /// <summary>
        /// Base radius of the warhead line for bullet tests. GunFired widens it by 0.0006 m per
        /// metre of range, so at 100 m a shot counts within 0.05 + 0.06 = 0.11 m.
        /// </summary>
        internal const float BombHitR = 0.05f;
        /// <summary>
        /// Half-length of the body segment along the drone's forward axis, and its base hit radius,
        /// widened by 0.001 m per metre of range.
        /// </summary>
        internal const float BodyHitR = 0.15f;
        /// <summary>
        /// Hand positions from the previous frame and the velocities derived from them; only Hands
        /// writes these, at most once per frame.
        /// </summary>
        private static Vector3 _lhPrev;
        private static Vector3 _rhPrev;
        private static Vector3 _lhVel;
        private static Vector3 _rhVel;
        /// <summary>
        /// Clip, meshes and materials are created lazily on first use and shared by every fallback
        /// model.
        /// </summary>
        private static AudioClip _buzzClip;
        private static Mesh _cube;
        private static Mesh _cyl;
        private static Mesh _sphere;
        private static Mesh _warhead;
        private static Material _carbon;
        private static Material _motor;
        private static Material _prop;
        private static Material _battery;
        private static Material _strap;
        private static Material _olive;
        private static Material _black;
        private static Material _white;
        private static Material _yellow;
        private static Material _red;
        private static Material _teal;
        private static Material _green;
        /// <summary>
        /// Makes sure Skin.Apply runs only once on the shared materials.
        /// </summary>
        private static bool _skinned;

        /// <summary>
        /// Both this side's own drones and mirrored (Remote) drones; Tick iterates it backwards so
        /// RemoveAt is safe.
        /// </summary>
        private static readonly List<Fpv> Drones = new List<Fpv>();
        /// <summary>
        /// Time of the last host message seen by a client. It starts at -100 so ClientSync begins
        /// false.
        /// </summary>
        private static float _lastHostDrones = -100f;
        /// <summary>
        /// Ids for drones spawned on this side start at 1, so the host heartbeat with id 0 matches
        /// no drone.
        /// </summary>
        private static int _nextId = 1;
        /// <summary>
        /// Thread-safe queue filled by the Receive methods and read only in HandleInbox.
        /// </summary>
        private static readonly ConcurrentQueue<NetMsg> Inbox = new ConcurrentQueue<NetMsg>();
        /// <summary>
        /// Rigidbody pointers already checked during one ThrownHit call; it is cleared at the start
        /// of each call.
        /// </summary>
        private static readonly HashSet<nint> _rbSeen = new HashSet<nint>();
        /// <summary>
        /// Time.frameCount of the last hand sample; -1 means there is no previous sample to
        /// difference against.
        /// </summary>
        private static int _handFrame = -1;

        /// <summary>
        /// Every physics layer except layer 8; used for ground rays, shot blocking and the overlap
        /// for thrown objects.
        /// </summary>
        private static int Mask => ~(1 << 8);

        /// <summary>
        /// Only when this is true are events and state sent to clients.
        /// </summary>
        private static bool HostSync => Net.InLobby && Net.IsHost && Settings.DroneSync.Value;

        /// <summary>
        /// True for a non-host while a host message arrived within the last 8 s. While it holds,
        /// the client spawns nothing itself and SendNow refuses.
        /// </summary>
        private static bool ClientSync => Net.InLobby && !Net.IsHost && Time.time - _lastHostDrones < 8f;

        /// <summary>
        /// Queued as What 0, a state update.
        /// </summary>
        public static void ReceiveState(int id, Vector3 pos, Vector3 vel, bool down) {
            Inbox.Enqueue(new NetMsg { What = 0, Id = id, Pos = pos, Vel = vel, Down = down });
        }

        /// <summary>
        /// Queued as What 1, an event; the byte is cast to NetKind.
        /// </summary>
        public static void ReceiveEvent(int id, byte kind, Vector3 pos) {
            Inbox.Enqueue(new NetMsg { What = 1, Id = id, Kind = (NetKind)kind, Pos = pos });
        }

        /// <summary>
        /// Queued as What 2; only HostHandleHit acts on it, and only on the host.
        /// </summary>
        public static void ReceiveHit(byte sender, int id, byte part) {
            Inbox.Enqueue(new NetMsg { What = 2, Id = id, Part = part, Sender = sender });
        }

        /// <summary>
        /// Mirrored drones and offline play send nothing; only the host's own drones are reported.
        /// </summary>
        private static void SendEvent(Fpv d, NetKind kind, Vector3 pos) {
            if (!d.Remote && HostSync) {
                Net.SendDroneEvent(d.Id, (byte)kind, pos);
            }
        }

        /// <summary>
        /// Order matters: the inbox is handled before stepping, so a drone spawned from a message
        /// moves the same frame. dt is capped at 0.05 s so a hitch moves a 36 m/s diving drone at
        /// most 1.8 m in one step.
        /// </summary>
        public static void Tick() {
            float now = Time.time;
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            Transform head = BoneLib.Player.Head;
            // Without a player head nothing runs, and queued messages wait in the Inbox.
            if (head == null) return;
            Vector3 you = head.position;
            HandleInbox(now);
            bool host = HostSync;
            // The spawn timer only advances when all gates pass, and each roll waits 25 to 60 s.
            if (!ClientSync && Settings.FpvDrones.Value && Settings.Enabled.Value && Net.ExtrasAllowed && now >= _nextSpawn) {
                _nextSpawn = now + Random.Range(25f, 60f);
                int own = 0;
                foreach (Fpv d in Drones) {
                    if (!d.Remote) own++;
                }
                // The host may own one more drone than Perf.MaxEnemyDrones; for example, a limit
                // of 3 allows 4 on the host and 3 offline.
                if (own < (host ? Perf.MaxEnemyDrones + 1 : Perf.MaxEnemyDrones)) {
                    Send(PickTarget(host));
                }
            }
            // Turning the setting off removes own drones unless one was sent by hand; mirrored
            // drones stay under host control.
            if (!Settings.FpvDrones.Value && !_manual) {
                for (int i = Drones.Count - 1; i >= 0; i--) {
                    if (!Drones[i].Remote) {
                        SendEvent(Drones[i], NetKind.Remove, Drones[i].Pos);
                        Kill(Drones[i]);
                        Drones.RemoveAt(i);
                    }
                }
            }
            for (int i = Drones.Count - 1; i >= 0; i--) {
                Fpv d = Drones[i];
                bool gone;
                try {
                    if (d.Remote) {
                        gone = TickRemote(d, now, dt);
                    } else {
                        Vector3 target = TargetPos(d, you);
                        // Both step functions return true when the drone should be removed.
                        gone = d.Down ? Falling(d, target, now, dt) : Fly(d, target, now, dt);
                    }
                } catch (System.Exception ex) {
                    if (Settings.DebugLogging.Value) {
                        Main.Log.Warning("FPV drone: " + ex.Message);
                    }
                    gone = true;
                    SendEvent(d, NetKind.Remove, d.Pos);
                }
                if (gone) {
                    Kill(d);
                    Drones.RemoveAt(i);
                }
            }
            // The heartbeat is a Remove event for id 0. Clients refresh _lastHostDrones on any
            // message, and no drone has id 0.
            if (host && Settings.FpvDrones.Value && now >= _nextBeat) {
                _nextBeat = now + 2f;
                Net.SendDroneEvent(0, (byte)NetKind.Remove, Vector3.zero);
            }
            // About 12.5 updates per second, sent only for own drones whose root is active; BlowUp
            // deactivates the root, so blown drones stop reporting.
            if (host && now >= _nextState) {
                _nextState = now + 0.08f;
                foreach (Fpv d in Drones) {
                    if (!d.Remote && d.Root != null && d.Root.activeSelf) {
                        Net.SendDroneState(d.Id, d.Pos, d.Vel, d.Down);
                    }
                }
            }
            if (Drones.Count == 0) {
                _manual = false;
            }
        }

        /// <summary>
        /// Sends a drone straight away, skipping the spawn timer, the drone limit and the enable
        /// settings that Tick checks.
        /// </summary>
        public static void SendNow() {
            if (ClientSync) {
                Radio.Notify("FPV Drones", "The host controls the drones in this lobby.", NotificationType.Warning, 2f);
                return;
            }
            _manual = true;
            Send(PickTarget(HostSync));
        }

        /// <summary>
        /// Offline this always returns Local. In a lobby the local player and every player with a
        /// known head are equally likely: with two other visible players each of the three has a
        /// 1/3 chance.
        /// </summary>
        private static byte PickTarget(bool lobby) {
            if (!lobby) return Local;
            var candidates = new List<byte> { Local };
            foreach (var player in Net.Players()) {
                if (Net.TryGetHead(player.Item1, out Vector3 _)) {
                    candidates.Add(player.Item1);
                }
            }
            return candidates[Random.Range(0, candidates.Count)];
        }

        /// <summary>
        /// Once the chosen player's head can't be found, or the lobby ends, the drone switches to
        /// Local for good.
        /// </summary>
        private static Vector3 TargetPos(Fpv d, Vector3 you) {
            if (d.Target != Local) {
                if (Net.InLobby && Net.TryGetHead(d.Target, out Vector3 head)) {
                    return head;
                }
                d.Target = Local;
            }
            return you;
        }

        /// <summary>
        /// Places the drone 220 to 330 m out in a random horizontal direction from the aim point,
        /// then 12 to 30 m above the ground found there. If no ground is hit, 1.7 m below the aim
        /// is used as ground.
        /// </summary>
        private static void Send(byte target) {
            try {
                Transform head = BoneLib.Player.Head;
                if (head == null) return;
                Vector3 aim = head.position;
                // TryGetHead writes aim even when it fails, so aim is reset to the local head.
                if (target != Local && !Net.TryGetHead(target, out aim)) {
                    target = Local;
                    aim = head.position;
                }
                Vector2 flat = Random.insideUnitCircle.normalized;
                Vector3 dir = new Vector3(flat.x, 0f, flat.y);
                Vector3 pos = aim + dir * Random.Range(220f, 330f);
                float ground = GroundAt(pos, aim.y - 1.7f);
                pos.y = ground + Random.Range(12f, 30f);
                // Seed offsets the weave and height sines so drones don't fly in step.
                var d = new Fpv { Id = _nextId++, Target = target, Pos = pos, Born = Time.time, Seed = Random.value * 100f, Ground = ground };
                // The drone starts level at 20 m/s, heading for the aim point.
                d.Vel = VecExt.WithY(aim - pos, 0f).normalized * 20f;
                if (Spawn(d)) {
                    SendEvent(d, NetKind.Spawn, pos);
                    if (target != Local && HostSync) {
                        Radio.Notify("FPV Drone", "A drone is hunting " + Net.PlayerName(target) + ".", NotificationType.Information, 2f);
                    }
                }
            } catch (System.Exception ex) {
                if (Settings.DebugLogging.Value) {
                    Main.Log.Warning("FPV drone failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns false without adding the drone if no model could be built. BuildModel fills
        /// d.Props with the propeller pivots that Spin turns.
        /// </summary>
        private static bool Spawn(Fpv d) {
            d.Root = BuildModel(d.Props, DroneKind.Quad_7_Inch);
            if (d.Root == null) return false;
            d.Root.transform.position = d.Pos;
            d.Buzz = MakeBuzz(d.Root);
            Drones.Add(d);
            return true;
        }

        /// <summary>
        /// Host drones and a client's own drones count their ids apart, so a lookup matches only
        /// drones of the given side.
        /// </summary>
        private static Fpv Find(int id, bool remote) {
            foreach (Fpv d in Drones) {
                if (d.Id == id && d.Remote == remote) return d;
            }
            return null;
        }

        /// <summary>
        /// At most 256 messages are handled per frame; any more wait for the next Tick.
        /// </summary>
        private static void HandleInbox(float now) {
            int handled = 0;
            while (handled++ < 256 && Inbox.TryDequeue(out NetMsg msg)) {
                try {
                    // Hits are passed on even on clients; HostHandleHit checks HostSync itself.
                    if (msg.What == 2) {
                        HostHandleHit(msg);
                        continue;
                    }
                    if (!Net.InLobby || Net.IsHost) continue;
                    // Any host message, the heartbeat included, keeps ClientSync alive, even when
                    // extras are off locally.
                    _lastHostDrones = now;
                    if (!Settings.Enabled.Value || !Net.ExtrasAllowed) continue;
                    Fpv d = Find(msg.Id, true);
                    if (msg.What != 0) {
                        switch (msg.Kind) {
                            case NetKind.Spawn:
                                if (d == null) {
                                    // NetTime is set now so TickRemote doesn't time the drone out
                                    // at once. NetVel is zero, so the drone holds at its spawn
                                    // point until state arrives.
                                    d = new Fpv { Id = msg.Id, Remote = true, Pos = msg.Pos, NetPos = msg.Pos, NetTime = now, Born = now, Seed = Random.value * 100f };
                                    Spawn(d);
                                }
                                break;
                            case NetKind.Down:
                                if (d != null && !d.Down) {
                                    d.Pos = msg.Pos;
                                    Downed(d);
                                }
                                break;
                            case NetKind.BlowUp:
                            case NetKind.Detonate:
                                // The explosion plays even if this id is unknown. With a null
                                // drone, Detonate assumes the ground is 10 m below and deals no
                                // damage.
                                Detonate(d, msg.Pos, false);
                                if (d != null) {
                                    Kill(d);
                                    Drones.Remove(d);
                                }
                                break;
                            case NetKind.Remove:
                                if (d != null) {
                                    Kill(d);
                                    Drones.Remove(d);
                                }
                                break;
                        }
                        continue;
                    }
                    // State for an unknown id creates the drone, so a client that joins mid-flight
                    // still sees drones already in the air.
                    if (d == null) {
                        d = new Fpv { Id = msg.Id, Remote = true, Pos = msg.Pos, Born = now, Seed = Random.value * 100f };
                        if (!Spawn(d)) continue;
                        if (msg.Down) Downed(d);
                    }
                    d.NetPos = msg.Pos;
                    d.NetVel = msg.Vel;
                    d.NetTime = now;
                    if (msg.Down && !d.Down) {
                        Downed(d);
                    }
                } catch (System.Exception ex) {
                    if (Settings.DebugLogging.Value) {
                        Main.Log.Warning("FPV drone (lobby): " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Acts only on the host's own active drones, and only if the sender's head is known and
        /// within 700 m. Part codes: 1 is a bullet in the warhead, 2 knocked down, 3 blown up;
        /// anything else (GunFired sends 0 for a body shot) deals 1 damage.
        /// </summary>
        private static void HostHandleHit(NetMsg m) {
            if (!HostSync) return;
            Fpv d = Find(m.Id, false);
            if (d == null || d.Remote || d.Root == null || !d.Root.activeSelf || !Net.TryGetHead(m.Sender, out Vector3 shooter)) {
                return;
            }
            if ((shooter - d.Pos).magnitude > 700f) return;
            switch (m.Part) {
                case 1:
                    BulletInWarhead(d);
                    return;
                case 2:
                    ShotDown(d, false);
                    return;
                case 3:
                    BlowUp(d);
                    return;
            }
            Hurt(d, 1);
        }

        /// <summary>
        /// Casts from 300 m above p down 700 m, so it finds surfaces from 300 m above to 400 m
        /// below p.
        /// </summary>
        private static float GroundAt(Vector3 p, float fallback) {
            if (Physics.Raycast(p + Vector3.up * 300f, Vector3.down, out RaycastHit hit, 700f, Mask, QueryTriggerInteraction.Ignore)) {
                return hit.point.y;
            }
            return fallback;
        }

        private static bool Fly(Fpv d, Vector3 you, float now, float dt) {
            // After 75 s the drone air-bursts with no damage, since atTarget is false.
            if (now - d.Born > 75f) {
                Detonate(d, d.Pos, false);
                SendEvent(d, NetKind.Detonate, d.Pos);
                return true;
            }
            // Ground is sampled every 0.15 s, 0.6 s ahead along horizontal velocity; at 30 m/s
            // that is 18 m ahead.
            if (now >= d.NextGround) {
                d.NextGround = now + 0.15f;
                d.Ground = GroundAt(d.Pos + VecExt.WithY(d.Vel, 0f) * 0.6f, you.y - 1.7f);
            }
            // The drone aims 0.35 m below the head.
            Vector3 aim = you + Vector3.down * 0.35f;
            Vector3 toAim = aim - d.Pos;
            float dist = toAim.magnitude;
            // The dive starts within 70 m and is never undone.
            if (!d.Diving && dist < 70f) {
                d.Diving = true;
            }
            Vector3 wantVel;
            float maxAcc;
            // In cruise the drone flies at 30 m/s toward the target, weaving sideways by up to
            // 1.35 × 0.55 of forward. Its height above ground is 6 ± 3 m plus dist/40 capped at 6;
            // at 200 m out that is 8 to 14 m. Vertical speed is the height error × 1.2, clamped to
            // ±8 m/s.
            if (!d.Diving) {
                Vector3 flat = VecExt.WithY(toAim, 0f);
                Vector3 fwd = flat.sqrMagnitude > 1f ? flat.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                float age = now - d.Born;
                float weave = Mathf.Sin(age * 0.9f + d.Seed) * 1f + Mathf.Sin(age * 2.3f + d.Seed * 2f) * 0.35f;
                wantVel = (fwd + side * weave * 0.55f).normalized * 30f;
                float height = 6f + Mathf.Sin(age * 0.7f + d.Seed) * 3f + Mathf.Clamp(dist / 40f, 0f, 6f);
                wantVel.y = Mathf.Clamp((d.Ground + height - d.Pos.y) * 1.2f, -8f, 8f);
                maxAcc = 16f;
            } else {
                // In a dive the drone heads straight at the aim at 36 m/s, with a higher
                // acceleration limit.
                wantVel = toAim / Mathf.Max(0.1f, dist) * 36f;
                maxAcc = 26f;
            }
            // Wanted acceleration is the velocity error × 2.2, capped at maxAcc. Acc then moves at
            // most 70·dt toward it, so at dt 0.02 thrust changes by 1.4 m/s² per frame.
            Vector3 acc = (wantVel - d.Vel) * 2.2f;
            if (acc.magnitude > maxAcc) {
                acc = acc.normalized * maxAcc;
            }
            d.Acc = Vector3.MoveTowards(d.Acc, acc, 70f * dt);
            d.Vel += d.Acc * dt;
            d.Pos += d.Vel * dt;
            // The floor is 0.4 m above ground. A diving drone detonates there with target damage;
            // a cruising drone is held at the floor and stops sinking.
            if (d.Pos.y < d.Ground + 0.4f) {
                if (d.Diving) {
                    Detonate(d, d.Pos, true);
                    SendEvent(d, NetKind.Detonate, d.Pos);
                    return true;
                }
                d.Pos.y = d.Ground + 0.4f;
                if (d.Vel.y < 0f) {
                    d.Vel.y = 0f;
                }
            }
            Pose(d, dt);
            Spin(d, dt, 1f);
            UpdateBuzz(d);
            // Proximity fuse: within 1.4 m of the aim point or 1.2 m of the head.
            if ((d.Pos - aim).magnitude < 1.4f || (d.Pos - you).magnitude < 1.2f) {
                Detonate(d, d.Pos, true);
                SendEvent(d, NetKind.Detonate, d.Pos);
                return true;
            }
            HitByThings(d);
            return false;
        }

        /// <summary>
        /// Pitch goes from 0.85 to 1.2 with thrust, plus speed/120. Hovering gives 9.81/25 ≈ 0.39
        /// thrust, so 0.99, and 30 m/s adds 0.25.
        /// </summary>
        private static void UpdateBuzz(Fpv d) {
            if (d.Buzz == null) return;
            float thrust = Mathf.Clamp01((d.Acc + Vector3.up * 9.81f).magnitude / 25f);
            d.Buzz.pitch = 0.85f + thrust * 0.35f + d.Vel.magnitude / 120f;
            d.Buzz.volume = Mathf.Clamp01(0.9f * Settings.Volume.Value);
        }

        /// <summary>
        /// A mirrored drone is dropped after 3 s without updates. It chases the last network
        /// position extrapolated up to 0.4 s ahead, using exponential smoothing that doesn't depend
        /// on frame rate. Acc is rebuilt from velocity change so Pose tilts it and UpdateBuzz
        /// pitches it as on the host.
        /// </summary>
        private static bool TickRemote(Fpv d, float now, float dt) {
            if (now - d.NetTime > 3f) return true;
            float ahead = Mathf.Min(0.4f, now - d.NetTime);
            Vector3 predicted = d.NetPos + d.NetVel * ahead;
            Vector3 oldVel = d.Vel;
            d.Pos = Vector3.Lerp(d.Pos, predicted, 1f - Mathf.Exp(-dt * 14f));
            d.Vel = Vector3.Lerp(d.Vel, d.NetVel, 1f - Mathf.Exp(-dt * 10f));
            d.Acc = Vector3.Lerp(d.Acc, (d.Vel - oldVel) / Mathf.Max(0.001f, dt), 1f - Mathf.Exp(-dt * 6f));
            // A downed mirrored drone tumbles and its props wind down, but it keeps following
            // network positions until the host removes it.
            if (d.Down) {
                d.Rot *= Quaternion.Euler(400f * dt, 250f * dt, 520f * dt);
                d.Root.transform.SetPositionAndRotation(d.Pos, d.Rot);
                Spin(d, dt, Mathf.Max(0f, 1f - (now - d.DownSince) * 0.7f));
                if (d.Buzz != null) {
                    d.Buzz.pitch = Mathf.Max(0.3f, d.Buzz.pitch - dt * 0.6f);
                    d.Buzz.volume = Mathf.Max(0f, d.Buzz.volume - dt * 0.4f);
                }
            } else {
                Pose(d, dt);
                Spin(d, dt, 1f);
                UpdateBuzz(d);
                // Hits on mirrored drones are found locally; HitByThings passes them to the host.
                HitByThings(d);
            }
            return false;
        }

        /// <summary>
        /// Tilts the drone so its up axis follows thrust: acceleration plus quadratic drag plus
        /// gravity. The tilt is limited to 65° (1.134464 rad). Heading follows velocity projected
        /// onto that plane; below 1 m/s the current forward is kept.
        /// </summary>
        private static void Pose(Fpv d, float dt) {
            Vector3 drag = d.Vel * d.Vel.magnitude * 0.0075f;
            Vector3 up = (d.Acc + drag + Vector3.up * 9.81f).normalized;
            if (Vector3.Angle(Vector3.up, up) > 65f) {
                up = Vector3.RotateTowards(Vector3.up, up, 1.134464f, 0f);
            }
            Vector3 fwd = Vector3.ProjectOnPlane(d.Vel.sqrMagnitude > 1f ? d.Vel.normalized : d.Root.transform.forward, up);
            if (fwd.sqrMagnitude < 0.0001f) {
                fwd = d.Root.transform.forward;
            }
            Quaternion want = Quaternion.LookRotation(fwd.normalized, up);
            d.Rot = Quaternion.Slerp(d.Rot, want, 1f - Mathf.Exp(-dt * 12f));
            d.Root.transform.SetPositionAndRotation(d.Pos, d.Rot);
        }

        private static void Spin(Fpv d, float dt, float speed) {
            // 3200°/s at full speed; even and odd props turn opposite ways and each is offset 45°
            // by index.
            d.PropAngle = (d.PropAngle + 3200f * speed * dt) % 360f;
            for (int i = 0; i < d.Props.Count; i++) {
                if (d.Props[i] != null) {
                    d.Props[i].localRotation = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * d.PropAngle + i * 45f, 0f);
                }
            }
        }

        /// <summary>
        /// Falling adds gravity and 0.4/s drag, and the props stop about 1/0.7 ≈ 1.43 s after going
        /// down. On reaching 0.3 m above ground there is a 55% chance of a detonation, which only
        /// damages if within 6 m of the target; otherwise just an impact effect plays. It is
        /// removed after 12 s at most.
        /// </summary>
        private static bool Falling(Fpv d, Vector3 you, float now, float dt) {
            d.Vel += Vector3.down * 9.81f * dt;
            d.Vel *= 1f - 0.4f * dt;
            d.Pos += d.Vel * dt;
            d.Rot *= Quaternion.Euler(400f * dt, 250f * dt, 520f * dt);
            d.Root.transform.SetPositionAndRotation(d.Pos, d.Rot);
            Spin(d, dt, Mathf.Max(0f, 1f - (now - d.DownSince) * 0.7f));
            if (d.Buzz != null) {
                d.Buzz.pitch = Mathf.Max(0.3f, d.Buzz.pitch - dt * 0.6f);
                d.Buzz.volume = Mathf.Max(0f, d.Buzz.volume - dt * 0.4f);
            }
            float ground = GroundAt(d.Pos, you.y - 1.7f);
            if (d.Pos.y <= ground + 0.3f) {
                Vector3 impact = new Vector3(d.Pos.x, ground, d.Pos.z);
                if (Random.value < 0.55f) {
                    Detonate(d, impact, (impact - you).magnitude < 6f);
                    SendEvent(d, NetKind.Detonate, impact);
                } else {
                    Boom.Impact(impact);
                    SendEvent(d, NetKind.Remove, impact);
                }
                return true;
            }
            if (now - d.DownSince > 12f) {
                SendEvent(d, NetKind.Remove, d.Pos);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A 0.3 s cooldown stops one punch or throw counting on several frames. A punch is checked
        /// before thrown objects, and downed drones are ignored.
        /// </summary>
        private static void HitByThings(Fpv d) {
            try {
                if (d.Down || d.Root == null || Time.time < d.NextThrown) return;
                bool warhead = false;
                bool punched = Punched(d.Pos, d.Root.transform, out Vector3 punchDir, out bool front);
                if (punched) {
                    warhead = front;
                } else if (!ThrownHit(d.Pos, d.Vel, d.Root.transform, Time.deltaTime, out warhead)) {
                    return;
                }
                d.NextThrown = Time.time + 0.3f;
                // A mirrored drone only shows sparks and sends code 3 (warhead) or 2 (knocked
                // down) to the host.
                if (d.Remote) {
                    Boom.Sparks(d.Pos, 1f);
                    Net.SendDroneHit(d.Id, (byte)(warhead ? 3 : 2));
                    return;
                }
                if (warhead) {
                    BlowUp(d);
                    return;
                }
                if (punched) {
                    // A punch adds 6 m/s in the fist's direction before the drone goes down.
                    d.Vel += punchDir * 6f;
                }
                ShotDown(d, false);
            } catch {
            }
        }

        /// <summary>
        /// Only bullet kills have the 4% chance to blow up instead, and only they add a smoke
        /// trail. The drone keeps half its speed, plus random scatter and 2 m/s upward.
        /// </summary>
        private static void ShotDown(Fpv d, bool bullet) {
            if (d.Down) return;
            if (bullet && Random.value < 0.04f) {
                BlowUp(d);
                return;
            }
            d.Vel = d.Vel * 0.5f + Random.insideUnitSphere * 4f + Vector3.up * 2f;
            Downed(d, bullet);
            SendEvent(d, NetKind.Down, d.Pos);
        }

        /// <summary>
        /// Also used on clients for mirrored drones, where smoke stays off.
        /// </summary>
        private static void Downed(Fpv d, bool smoke = false) {
            d.Down = true;
            d.DownSince = Time.time;
            Boom.Sparks(d.Pos, 1f);
            if (smoke) {
                try {
                    if (d.Smoke == null && d.Root != null) {
                        d.Smoke = Boom.Trail(d.Root.transform, Vector3.zero, true, 0.25f);
                    }
                } catch {
                }
            }
            Radio.Notify("Drone down", "", NotificationType.Success, 1f);
        }

        /// <summary>
        /// Deals damage only if within 5 m of its target. The root is deactivated, so GunFired and
        /// state broadcasts skip the drone. DownSince is set 100 s back, so Falling removes it on
        /// its next step through the 12 s limit, and Spin runs at speed 0.
        /// </summary>
        private static void BlowUp(Fpv d) {
            Vector3 target = TargetPos(d, BoneLib.Player.Head != null ? BoneLib.Player.Head.position : d.Pos);
            bool close = (d.Pos - target).magnitude < 5f;
            Detonate(d, d.Pos, close);
            SendEvent(d, NetKind.BlowUp, d.Pos);
            if (d.Root != null) {
                d.Root.SetActive(false);
            }
            d.Down = true;
            d.DownSince = Time.time - 100f;
            Radio.Notify("Drone destroyed", "", NotificationType.Success, 1f);
        }

        /// <summary>
        /// Finds where a ray comes closest to segment a–b. t is the clamped position on the
        /// segment, and along is how far down the ray that point lies, negative if behind o. For a
        /// parallel ray, t falls back to 0 (point a). Example: ray from the origin along +z,
        /// segment from (0.1,0,10) to (0.1,0,11); they are parallel, so along is 10 and the result
        /// is 0.1.
        /// </summary>
        internal static float RayToSegment(Vector3 o, Vector3 dir, Vector3 a, Vector3 b, out float along) {
            Vector3 seg = b - a;
            Vector3 rel = o - a;
            float segLen2 = Vector3.Dot(seg, seg);
            float segDir = Vector3.Dot(seg, dir);
            float segRel = Vector3.Dot(seg, rel);
            float dirRel = Vector3.Dot(dir, rel);
            float denom = segLen2 - segDir * segDir;
            float t = denom > 1e-06f ? Mathf.Clamp01((segRel - segDir * dirRel) / denom) : 0f;
            Vector3 onSeg = a + seg * t;
            along = Vector3.Dot(onSeg - o, dir);
            Vector3 onRay = o + dir * Mathf.Max(0f, along);
            return (onSeg - onRay).magnitude;
        }

        /// <summary>
        /// The shot first goes to FpvPilot and Heli, each guarded so one failure doesn't stop the
        /// rest. Each active drone is then tested against its warhead line and body segment at 0.2
        /// to 600 m. A downed drone can only be hit in the warhead.
        /// </summary>
        private static void GunFired(Gun gun) {
            try {
                if (gun == null) return;
                Transform firePoint = gun.firePointTransform;
                if (firePoint == null) return;
                Vector3 muzzle = firePoint.position;
                Vector3 forward = firePoint.forward;
                try {
                    FpvPilot.GunFired(muzzle, forward);
                } catch {
                }
                try {
                    Heli.GunFired(muzzle, forward);
                } catch {
                }
                if (Drones.Count == 0) return;
                for (int i = Drones.Count - 1; i >= 0; i--) {
                    Fpv d = Drones[i];
                    if (d.Root == null || !d.Root.activeSelf) continue;
                    Transform t = d.Root.transform;
                    // On the fallback model the warhead sits at local y = -0.07 × 1.25 = -0.0875.
                    // It runs from -0.35 to about 0.4 along z, and the 0.45 tip also covers the
                    // fuze at 0.34 × 1.25 = 0.425.
                    Vector3 tail = t.TransformPoint(new Vector3(0f, -0.0875f, -0.35f));
                    Vector3 tip = t.TransformPoint(new Vector3(0f, -0.0875f, 0.45f));
                    float bombDist = RayToSegment(muzzle, forward, tail, tip, out float bombAlong);
                    float bodyDist = RayToSegment(muzzle, forward, t.position - t.forward * BodyHitR, t.position + t.forward * BodyHitR, out float bodyAlong);
                    bool bomb = bombAlong > 0.2f && bombAlong < 600f && bombDist < BombHitR + bombAlong * 0.0006f;
                    bool body = !d.Down && bodyAlong > 0.2f && bodyAlong < 600f && bodyDist < BodyHitR + bodyAlong * 0.001f;
                    if (!(bomb | body)) continue;
                    float range = bomb ? bombAlong : bodyAlong;
                    // The blocking ray starts 0.1 m past the muzzle. Only a hit closer than range
                    // - 1 m blocks, so anything within the last metre before the drone doesn't.
                    bool blocked = Physics.Raycast(muzzle + forward * 0.1f, forward, out RaycastHit hit, Mathf.Max(0.1f, range - 0.6f), Mask, QueryTriggerInteraction.Ignore)
                        && hit.distance < range - 1f;
                    if (blocked) continue;
                    if (d.Remote) {
                        Boom.Sparks(d.Pos, 0.8f);
                        Net.SendDroneHit(d.Id, (byte)(bomb ? 1 : 0));
                    } else if (bomb) {
                        BulletInWarhead(d);
                    } else {
                        Hurt(d, 1);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// A 50% chance to blow up; otherwise 2 damage, which downs a drone at full Hp of 2.
        /// </summary>
        private static void BulletInWarhead(Fpv d) {
            if (Random.value < 0.5f) {
                BlowUp(d);
                return;
            }
            Hurt(d, 2);
        }

        /// <summary>
        /// Hp starts at 2, so two body shots down a drone. The first only sparks and jolts it by up
        /// to 3 m/s.
        /// </summary>
        private static void Hurt(Fpv d, int dmg) {
            if (d.Down) return;
            d.Hp -= dmg;
            if (d.Hp <= 0) {
                ShotDown(d, true);
                return;
            }
            Boom.Sparks(d.Pos, 0.8f);
            d.Vel += Random.insideUnitSphere * 3f;
        }

        /// <summary>
        /// Looks at non-kinematic rigidbodies within 2.5 m moving at least 3 m/s (9 = 3²) and at
        /// least 3.5 m/s relative to the drone (12.25 = 3.5²). Each object's closest point is swept
        /// back over 1.5 frames, at least 1/90 s. It hits if that path passes within 0.3 m of the
        /// centre or 0.1 m of the warhead line. At 60 fps the window is 0.025 s, so 10 m/s relative
        /// covers 0.25 m.
        /// </summary>
        internal static bool ThrownHit(Vector3 pos, Vector3 vel, Transform t, float dt, out bool warhead) {
            warhead = false;
            Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(pos, 2.5f, Mask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return false;
            _rbSeen.Clear();
            Vector3 tail = t.TransformPoint(new Vector3(0f, -0.0875f, -0.35f));
            Vector3 tip = t.TransformPoint(new Vector3(0f, -0.0875f, 0.45f));
            float window = Mathf.Max(dt, 0.011111111f) * 1.5f;
            foreach (Collider col in hits) {
                if (col == null) continue;
                Rigidbody rb = col.attachedRigidbody;
                if (rb == null || rb.isKinematic) continue;
                Vector3 rbVel = rb.velocity;
                if (rbVel.sqrMagnitude < 9f) continue;
                Vector3 relVel = rbVel - vel;
                if (relVel.sqrMagnitude < 12.25f) continue;
                Vector3 closest = col.bounds.ClosestPoint(pos);
                Vector3 before = closest - relVel * window;
                float toBody = DistPointSegment(pos, before, closest);
                float toWarhead = SegSeg(before, closest, tail, tip);
                if (toBody > 0.3f && toWarhead > 0.1f) continue;
                if (_rbSeen.Add(rb.Pointer)) {
                    // The warhead counts only if touched at more than 4.5 m/s relative; the first
                    // qualifying rigidbody ends the search.
                    warhead = toWarhead <= 0.1f && relVel.magnitude > 4.5f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Hand velocities are finite differences taken once per frame, so every drone checked in a
        /// frame sees the same values. The very first sample gives zero velocity. All outputs stay
        /// zero if either hand is missing.
        /// </summary>
        private static void Hands(out Vector3 l, out Vector3 lv, out Vector3 r, out Vector3 rv) {
            l = r = lv = rv = Vector3.zero;
            Hand left = BoneLib.Player.LeftHand;
            Hand right = BoneLib.Player.RightHand;
            if (left == null || right == null) return;
            l = left.transform.position;
            r = right.transform.position;
            if (_handFrame != Time.frameCount) {
                float dt = Mathf.Max(Time.deltaTime, 0.0001f);
                if (_handFrame >= 0) {
                    _lhVel = (l - _lhPrev) / dt;
                    _rhVel = (r - _rhPrev) / dt;
                }
                _lhPrev = l;
                _rhPrev = r;
                _handFrame = Time.frameCount;
            }
            lv = _lhVel;
            rv = _rhVel;
        }

        /// <summary>
        /// A hand counts if it moves at least 2.2 m/s, is within 0.38 m of the drone centre and is
        /// moving toward it. It is a front hit when within 0.16 m of the warhead tip. The left hand
        /// is checked first, and a hand exactly at the origin is treated as missing.
        /// </summary>
        internal static bool Punched(Vector3 pos, Transform t, out Vector3 dir, out bool front) {
            dir = Vector3.zero;
            front = false;
            try {
                Hands(out Vector3 l, out Vector3 lv, out Vector3 r, out Vector3 rv);
                for (int i = 0; i < 2; i++) {
                    Vector3 hand = i == 0 ? l : r;
                    Vector3 handVel = i == 0 ? lv : rv;
                    if (hand == Vector3.zero || handVel.magnitude < 2.2f) continue;
                    if ((hand - pos).magnitude > 0.38f || Vector3.Dot(handVel, pos - hand) <= 0f) continue;
                    dir = handVel.normalized;
                    Vector3 tip = t.TransformPoint(new Vector3(0f, -0.0875f, 0.45f));
                    front = (hand - tip).magnitude < 0.16f;
                    return true;
                }
            } catch {
            }
            return false;
        }

        internal static float DistPointSegment(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 seg = b - a;
            float len2 = Vector3.Dot(seg, seg);
            // A segment shorter than 1e-4 m is treated as the point a.
            float t = len2 > 1e-08f ? Mathf.Clamp01(Vector3.Dot(p - a, seg) / len2) : 0f;
            return (p - (a + seg * t)).magnitude;
        }

        /// <summary>
        /// Distance between the closest points of segments p1–q1 and p2–q2. s and t are clamped to
        /// [0,1], and either segment may shrink to a point. When one parameter is clamped, the
        /// other is recomputed against the clamped end. Parallel segments use s = 0.
        /// </summary>
        internal static float SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2) {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = Vector3.Dot(d1, d1);
            float e = Vector3.Dot(d2, d2);
            float f = Vector3.Dot(d2, r);
            if (a <= 1e-08f && e <= 1e-08f) {
                return r.magnitude;
            }
            float s, t;
            if (a <= 1e-08f) {
                s = 0f;
                t = Mathf.Clamp01(f / e);
            } else {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-08f) {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                } else {
                    float b = Vector3.Dot(d1, d2);
                    float denom = a * e - b * b;
                    s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    } else if (t > 1f) {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            return ((p1 + d1 * s) - (p2 + d2 * t)).magnitude;
        }

        /// <summary>
        /// Subscribes GunFired to BoneLib's post-fire hook; if that fails it only logs, and drones
        /// can then not be shot.
        /// </summary>
        public static void Patch(Harmony harmony) {
            try {
                Hooking.OnPostFireGun += new System.Action<Gun>(gun => GunFired(gun));
                Main.Log.Msg("FPV drones can be shot down (listening for gunshots through BoneLib).");
            } catch (System.Exception ex) {
                Main.Log.Warning("Could not listen for gunshots: " + ex.Message);
            }
        }

        /// <summary>
        /// Always plays the air burst and sound, and adds a ground effect within 3 m of ground.
        /// Damage needs atTarget, DroneDamage and a drone that isn't mirrored. A syncing host
        /// spawns the explosion through Effects.SpawnExplosion, and offline play spawns it locally.
        /// A client, or a host without sync, spawns none here.
        /// </summary>
        private static void Detonate(Fpv d, Vector3 at, bool atTarget) {
            try {
                Boom.Air(at, 3.2f);
                float ground = d != null ? d.Ground : at.y - 10f;
                if (at.y - ground < 3f) {
                    Boom.Ground(at, 2.5f, 5f);
                }
                AudioClip boom = CustomSounds.Get("mortarboom");
                if (boom != null) {
                    Effects.PlayDistant(boom, at, 1.6f, 40f, Random.Range(1.05f, 1.2f));
                }
                if (atTarget && Settings.DroneDamage.Value && (d == null || !d.Remote)) {
                    var strike = new StrikeParams { Damage = 1f, Force = 1f, Radius = 1f, Loudness = 0.01f, SoundRange = 10f };
                    if (HostSync) {
                        Effects.SpawnExplosion("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, true, 0.8f, 1f, strike, null, 3f);
                    } else if (!Net.InLobby || Net.IsHost) {
                        Effects.SpawnHere("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage", at, 0.8f, strike);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Destroys the root and nulls it so later Root checks skip this drone; the smoke trail
        /// goes to Boom.Leave with 4 s.
        /// </summary>
        private static void Kill(Fpv d) {
            Boom.Leave(d.Smoke, 4f);
            if (d.Root != null) {
                Object.Destroy(d.Root);
            }
            d.Root = null;
        }

        /// <summary>
        /// Removes mirrored drones too, but SendEvent reports only own drones when hosting. The
        /// next timed spawn waits 20 s.
        /// </summary>
        public static void Clear() {
            foreach (Fpv d in Drones) {
                SendEvent(d, NetKind.Remove, d.Pos);
                Kill(d);
            }
            Drones.Clear();
            _nextSpawn = Time.time + 20f;
        }

        /// <summary>
        /// Uses the custom fpvloop sound if present. Otherwise it builds, once, a 2 s mono loop
        /// (88200 samples at 44100 Hz): four detuned sawtooths between 214 and 221.5 Hz that beat
        /// together, a sine at twice each frequency, and smoothed noise. Seed 5 makes the noise the
        /// same every time.
        /// </summary>
        internal static AudioClip BuzzClip() {
            if (_buzzClip != null) return _buzzClip;
            AudioClip custom = CustomSounds.Get("fpvloop");
            if (custom != null) {
                return _buzzClip = custom;
            }
            int count = 88200;
            float[] samples = new float[count];
            float[] freqs = new float[] { 214f, 216.5f, 218f, 221.5f };
            var rng = new System.Random(5);
            float noise = 0f;
            for (int i = 0; i < count; i++) {
                float time = i / 44100f;
                float s = 0f;
                for (int k = 0; k < 4; k++) {
                    float phase = time * freqs[k] % 1f;
                    s += (phase * 2f - 1f) * 0.22f;
                    s += Mathf.Sin(time * freqs[k] * 2f * Mathf.PI * 2f) * 0.08f;
                }
                noise += ((float)(rng.NextDouble() * 2d - 1d) - noise) * 0.3f;
                s += noise * 0.18f;
                samples[i] = Mathf.Clamp(s * 0.9f, -1f, 1f);
            }
            AudioClip clip = AudioClip.Create("RS_FpvBuzz", count, 1, 44100, false);
            clip.SetData(new Il2CppStructArray<float>(samples), 0);
            // Keeps the cached clip from being unloaded as an unused asset.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _buzzClip = clip;
            return clip;
        }

        /// <summary>
        /// A looping 3D source heard up to 600 m. Its start offset is random within 1.5 s so
        /// several drones don't play in phase.
        /// </summary>
        internal static AudioSource MakeBuzz(GameObject root) {
            AudioSource src = root.AddComponent<AudioSource>();
            src.clip = BuzzClip();
            src.loop = true;
            src.playOnAwake = false;
            src.priority = 40;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 6f;
            src.maxDistance = 600f;
            src.dopplerLevel = 1f;
            src.time = Random.value * 1.5f;
            src.Play();
            return src;
        }

        /// <summary>
        /// Borrows the built-in primitive's mesh and destroys the temporary object.
        /// </summary>
        private static Mesh Prim(PrimitiveType type) {
            GameObject go = GameObject.CreatePrimitive(type);
            Mesh mesh = go.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(go);
            return mesh;
        }

        private static GameObject Part(string name, Mesh mesh, Material mat, Transform parent, Vector3 pos, Vector3 scale, Vector3 euler = default) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = Perf.Shadows;
            return go;
        }

        /// <summary>
        /// Builds the warhead by sweeping 7 rings of 21 vertices along z (the seam vertex repeats),
        /// then joins them with two triangles per quad. It is 0.6 m long and widest (0.048 m) at z
        /// = 0.1. The back cap's winding is reversed so both caps face outward.
        /// </summary>
        private static Mesh WarheadMesh() {
            float[] zs = new float[] { -0.3f, -0.27f, -0.12f, 0.02f, 0.1f, 0.26f, 0.3f };
            float[] radii = new float[] { 0.02f, 0.024f, 0.03f, 0.046f, 0.048f, 0.022f, 0.016f };
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int ring = 0; ring < zs.Length; ring++) {
                for (int seg = 0; seg <= 20; seg++) {
                    float ang = seg / 20f * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(ang) * radii[ring], Mathf.Sin(ang) * radii[ring], zs[ring]));
                }
            }
            int perRing = 21;
            for (int ring = 0; ring < zs.Length - 1; ring++) {
                for (int seg = 0; seg < 20; seg++) {
                    int a = ring * perRing + seg;
                    int b = a + 1;
                    int c = a + perRing;
                    int d = c + 1;
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(c);
                    tris.Add(b);
                    tris.Add(d);
                    tris.Add(c);
                }
            }
            foreach (bool front in new bool[] { false, true }) {
                int ring = front ? zs.Length - 1 : 0;
                int center = verts.Count;
                verts.Add(new Vector3(0f, 0f, zs[ring]));
                for (int seg = 0; seg < 20; seg++) {
                    int a = ring * perRing + seg;
                    int b = a + 1;
                    if (front) {
                        tris.Add(center);
                        tris.Add(a);
                        tris.Add(b);
                    } else {
                        tris.Add(center);
                        tris.Add(b);
                        tris.Add(a);
                    }
                }
            }
            return Missile.Build(verts, tris, "RadioStrike_FpvWarhead");
        }

        /// <summary>
        /// Uses FpvModel.Build's result when it isn't null; otherwise it assembles the fallback
        /// from primitives. Returns null if the carbon material couldn't be made. Each of the four
        /// prop pivots is added to props for Spin.
        /// </summary>
        internal static GameObject BuildModel(List<Transform> props, DroneKind kind = DroneKind.Quad_7_Inch) {
            GameObject prefab = FpvModel.Build(props, kind);
            if (prefab != null) return prefab;
            if (_cube == null) _cube = Prim(PrimitiveType.Cube);
            if (_cyl == null) _cyl = Prim(PrimitiveType.Cylinder);
            if (_sphere == null) _sphere = Prim(PrimitiveType.Sphere);
            if (_warhead == null) _warhead = WarheadMesh();
            if (_carbon == null) _carbon = Missile.Paint(new Color(0.07f, 0.07f, 0.075f), 0.55f, 0.2f, Color.black);
            if (_motor == null) _motor = Missile.Paint(new Color(0.18f, 0.18f, 0.2f), 0.7f, 0.85f, Color.black);
            if (_prop == null) _prop = Missile.Paint(new Color(0.06f, 0.06f, 0.06f), 0.4f, 0.1f, Color.black);
            if (_battery == null) _battery = Missile.Paint(new Color(0.08f, 0.26f, 0.75f), 0.35f, 0.05f, Color.black);
            if (_strap == null) _strap = Missile.Paint(new Color(0.05f, 0.05f, 0.05f), 0.2f, 0f, Color.black);
            if (_olive == null) _olive = Missile.Paint(new Color(0.42f, 0.38f, 0.22f), 0.35f, 0.15f, Color.black);
            if (_black == null) _black = Missile.Paint(new Color(0.03f, 0.03f, 0.03f), 0.4f, 0.2f, Color.black);
            if (_white == null) _white = Missile.Paint(new Color(0.85f, 0.85f, 0.83f), 0.3f, 0f, Color.black);
            if (_yellow == null) _yellow = Missile.Paint(new Color(0.85f, 0.65f, 0.05f), 0.4f, 0.1f, Color.black);
            if (_red == null) _red = Missile.Paint(new Color(0.7f, 0.06f, 0.05f), 0.4f, 0.1f, Color.black);
            if (_teal == null) _teal = Missile.Paint(new Color(0.1f, 0.6f, 0.55f), 0.4f, 0.1f, Color.black);
            if (_green == null) _green = Missile.Paint(new Color(0.15f, 0.65f, 0.25f), 0.4f, 0.1f, Color.black);
            if (_carbon == null) return null;
            if (!_skinned) {
                _skinned = true;
                Skin.Apply(_carbon, Skin.Kind.Carbon, 1f);
                Skin.Apply(_olive, Skin.Kind.Worn, 0.5f);
                Skin.Apply(_battery, Skin.Kind.Worn, 1f);
            }
            var root = new GameObject("RadioStrike_FpvDrone");
            Transform model = new GameObject("Model").transform;
            model.SetParent(root.transform, false);
            // Every part below is scaled by 1.25, so a local 0.115 m arm offset sits 0.14375 m out
            // in world.
            model.localScale = Vector3.one * 1.25f;
            Part("TopPlate", _cube, _carbon, model, new Vector3(0f, 0.012f, 0f), new Vector3(0.07f, 0.004f, 0.16f));
            Part("BottomPlate", _cube, _carbon, model, new Vector3(0f, -0.012f, 0f), new Vector3(0.08f, 0.005f, 0.18f));
            Part("Stack", _cube, _motor, model, new Vector3(0f, 0f, 0f), new Vector3(0.04f, 0.02f, 0.04f));
            // The four motors sit on the diagonals, 0.115 m along each axis.
            var corners = new (float x, float z)[] { (1f, 1f), (-1f, 1f), (1f, -1f), (-1f, -1f) };
            foreach (var (x, z) in corners) {
                Vector3 corner = new Vector3(x * 0.115f, 0f, z * 0.115f);
                // Yaw turns each arm toward its corner, and the arm is centred halfway there.
                float yaw = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
                Part("Arm", _cube, _carbon, model, corner * 0.5f + new Vector3(0f, -0.012f, 0f), new Vector3(0.016f, 0.006f, 0.17f), new Vector3(0f, yaw, 0f));
                Part("Motor", _cyl, _motor, model, corner, new Vector3(0.028f, 0.012f, 0.028f));
                Part("MotorBell", _cyl, _black, model, corner + new Vector3(0f, 0.014f, 0f), new Vector3(0.03f, 0.004f, 0.03f));
                Transform prop = new GameObject("Prop").transform;
                prop.SetParent(model, false);
                prop.localPosition = corner + new Vector3(0f, 0.024f, 0f);
                Part("Blade", _cube, _prop, prop, Vector3.zero, new Vector3(0.175f, 0.002f, 0.016f), new Vector3(0f, 0f, 4f));
                Part("Hub", _cyl, _motor, prop, Vector3.zero, new Vector3(0.012f, 0.006f, 0.012f));
                props?.Add(prop);
            }
            Part("Battery", _cube, _battery, model, new Vector3(0f, 0.045f, -0.005f), new Vector3(0.05f, 0.06f, 0.12f));
            Part("Strap", _cube, _strap, model, new Vector3(0f, 0.045f, 0.01f), new Vector3(0.054f, 0.064f, 0.014f));
            Part("XT60", _cube, _yellow, model, new Vector3(0f, 0.03f, 0.075f), new Vector3(0.012f, 0.012f, 0.02f), new Vector3(30f, 0f, 0f));
            Part("LeadRed", _cube, _red, model, new Vector3(0.008f, 0.06f, 0.06f), new Vector3(0.004f, 0.004f, 0.05f), new Vector3(-40f, 0f, 0f));
            Part("LeadBlack", _cube, _black, model, new Vector3(-0.008f, 0.06f, 0.06f), new Vector3(0.004f, 0.004f, 0.05f), new Vector3(-40f, 0f, 0f));
            Part("Camera", _cube, _black, model, new Vector3(0f, 0f, 0.09f), new Vector3(0.022f, 0.022f, 0.02f), new Vector3(-25f, 0f, 0f));
            Part("Lens", _cyl, _black, model, new Vector3(0f, 0.004f, 0.102f), new Vector3(0.014f, 0.006f, 0.014f), new Vector3(65f, 0f, 0f));
            Part("VtxAntenna", _cyl, _black, model, new Vector3(0f, 0.06f, -0.12f), new Vector3(0.005f, 0.07f, 0.005f), new Vector3(-35f, 0f, 0f));
            Part("AntennaCap", _cyl, _teal, model, new Vector3(0f, 0.115f, -0.16f), new Vector3(0.016f, 0.01f, 0.016f), new Vector3(-35f, 0f, 0f));
            foreach (float side in new float[] { -1f, 1f }) {
                Part("RxWhisker", _cube, _green, model, new Vector3(side * 0.02f, -0.005f, -0.17f), new Vector3(0.002f, 0.002f, 0.18f), new Vector3(0f, side * 6f, 0f));
            }
            Part("Warhead", _warhead, _olive, model, new Vector3(0f, -0.07f, 0.02f), Vector3.one);
            Part("Fuze", _cyl, _black, model, new Vector3(0f, -0.07f, 0.34f), new Vector3(0.026f, 0.025f, 0.026f), new Vector3(90f, 0f, 0f));
            Part("TapeWrap", _cube, _white, model, new Vector3(0f, -0.045f, 0.27f), new Vector3(0.04f, 0.012f, 0.03f));
            foreach (float z in new float[] { -0.05f, 0.03f, 0.1f }) {
                Part("ZipTie", _cyl, _white, model, new Vector3(0f, -0.06f, z), new Vector3(0.105f, 0.003f, 0.105f), new Vector3(90f, 0f, 0f));
            }
            Part("Wires", _cube, _red, model, new Vector3(0.03f, -0.11f, -0.04f), new Vector3(0.003f, 0.003f, 0.09f), new Vector3(20f, 30f, 0f));
            Part("Wires2", _cube, _black, model, new Vector3(0.026f, -0.115f, -0.03f), new Vector3(0.003f, 0.003f, 0.08f), new Vector3(25f, 20f, 0f));
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>()) {
                mr.shadowCastingMode = Perf.Shadows;
            }
            return root;
        }

        /// <summary>
        /// State for one drone. Pos and Vel are simulated and drive the transform, and Net fields
        /// hold the last state received for a mirrored drone. Hp 2 sets how many body shots it
        /// takes.
        /// </summary>
        private sealed class Fpv {
            public int Id;
            public bool Remote;
            public GameObject Root;
            public AudioSource Buzz;
            public Vector3 Pos;
            public Vector3 Vel;
            public Vector3 Acc;
            public float Born;
            public float Seed;
            public float Ground;
            public float NextGround;
            public float PropAngle;
            public bool Diving;
            public bool Down;
            public float NextThrown;
            public float DownSince;
            public ParticleSystem Smoke;
            public Vector3 NetPos;
            public Vector3 NetVel;
            public float NetTime;
            public Vector3 AvoidDir;
            public float AvoidUntil;
            public float SideUntil;
            public int Side;
            public byte Target = Local;
            public readonly List<Transform> Props = new List<Transform>();
            public Quaternion Rot = Quaternion.identity;
            public int Hp = 2;
        }

        /// <summary>
        /// Sent as its byte value in drone events.
        /// </summary>
        internal enum NetKind : byte {
            Spawn = 0,
            Down = 1,
            BlowUp = 2,
            Detonate = 3,
            Remove = 4,
        }

        /// <summary>
        /// What is 0 for state, 1 for an event and 2 for a hit. Each kind fills only its own
        /// fields.
        /// </summary>
        private struct NetMsg {
            public byte What;
            public int Id;
            public NetKind Kind;
            public Vector3 Pos;
            public Vector3 Vel;
            public bool Down;
            public byte Part;
            public byte Sender;
        }
    }
}
