/*
 * Plans and plays out strikes. Plan rolls each round's impact point on the ground and its arrival
 * time after the call. Execute turns a plan into a Strike whose rounds each get a launch point and
 * absolute launch and impact times. Tick steps every active strike: each Step spawns a shell when
 * its round's flight window opens, moves it along an accelerating straight line or a bomber's drop
 * curve, and at impact time removes it and calls Detonate for the effect, sound, ring, debris and
 * rumble. The static Active list is shared by all strikes; Execute adds to it and Tick drops
 * finished ones.
 */
using Il2CppSLZ.SFX;
using UnityEngine;

namespace RadioStrike;

/// <summary>A called strike: a volley of rounds that fly in and detonate at their planned impact points.</summary>
internal sealed class Strike
{
    private const int GroundMask = -815;

    /// <summary>
    /// Every strike in progress, including ones run for other players; AnyActive and LatestEnd
    /// filter it down to the local player's strikes.
    /// </summary>
    private static readonly System.Collections.Generic.List<Strike> Active = new System.Collections.Generic.List<Strike>();

    /// <summary>
    /// One shell's flight: Launch and Impact are the ends of its path, LaunchTime and ImpactTime
    /// are absolute Time.time values, and Done turns true once it has detonated and is never reset.
    /// </summary>
    private sealed class Round
    {
        public Vector3 Impact;
        public Vector3 Launch;
        public float LaunchTime, ImpactTime;
        public GameObject Shell;
        /// <summary>
        /// Arc is set only for bomber drops and switches Step from the straight line to the drop
        /// curve; the other flags record which shell kind was actually created so Step can orient
        /// and dispose of it.
        /// </summary>
        public bool IsMissile, IsMortar, IsBomb, Arc;
        public float Seed;
        public bool Done;
        /// <summary>
        /// Set once the incoming sample has been attached or found missing, so each round attaches
        /// it at most once.
        /// </summary>
        public bool IncomingStarted;
    }

    private readonly StrikeProfile _profile;
    private readonly System.Collections.Generic.List<Round> _rounds = new System.Collections.Generic.List<Round>();
    /// <summary>
    /// Latest impact time among the rounds; it starts at 0 and only grows in Execute.
    /// </summary>
    public float EndTime { get; private set; }
    /// <summary>Earliest impact time among the rounds.</summary>
    public float FirstImpact = float.MaxValue;
    public bool Finished { get; private set; }
    /// <summary>
    /// Nuke size, clamped to 1..6 in Execute; other types keep 1, and Detonate only scales by it
    /// for nukes.
    /// </summary>
    private float _size = 1f;
    private StrikeParams _p = new StrikeParams();
    public StrikeType Type { get; private set; }
    public bool IsLocal { get; private set; }
    public static bool AnyActive
    {
        get { foreach (Strike s in Active) if (s.IsLocal) return true; return false; }
    }
    public static float LatestEnd
    {
        get
        {
            // Returns 0 when no local strike is in progress.
            float t = 0f;
            foreach (Strike s in Active) if (s.IsLocal) t = Mathf.Max(t, s.EndTime);
            return t;
        }
    }

    /// <summary>Number of strikes in progress, local or not.</summary>
    public static int ActiveCount => Active.Count;

    private Strike(StrikeProfile profile)
    {
        _profile = profile;
    }

    /// <summary>Plan a strike, run it as the local player's own and send the plan to the other players.</summary>
    public static Strike Call(StrikeType type, Vector3 target, Vector3 aimDir, Vector3 playerPos)
    {
        // The plan is executed here before it is sent, so the caller plays the same impact points
        // and times the others receive.
        StrikePlan plan = Plan(type, target, aimDir, playerPos);
        Strike strike = Execute(plan, true);
        Net.Send(plan);
        return strike;
    }

    /// <summary>Plan a strike, run it as not the local player's own and send the plan to the other players.</summary>
    public static Strike CallFor(StrikeType type, Vector3 target, Vector3 aimDir, Vector3 playerPos)
    {
        StrikePlan plan = Plan(type, target, aimDir, playerPos);
        Strike strike = Execute(plan, false);
        Net.Send(plan);
        return strike;
    }

    /// <summary>Rolls the impact points and arrival times of a strike's rounds.</summary>
    public static StrikePlan Plan(StrikeType type, Vector3 target, Vector3 aimDir, Vector3 playerPos)
    {
        StrikeProfile profile = StrikeProfile.For(type);
        TypeSettings s = Settings.For(type);
        // The type's own settings where it has them, else the profile's.
        int rounds = s.HasRounds ? Mathf.Clamp(s.Rounds.Value, 1, 60) : profile.Rounds;
        float spread = s.HasRounds ? Mathf.Max(0f, s.Spread.Value) : profile.Spread;
        float interval = s.HasRounds ? Mathf.Max(0.05f, s.Interval.Value) : profile.Interval;

        // Only the horizontal aim counts; an aim pointing almost straight up or down has no usable
        // flat length, so Vector3.forward is used instead.
        Vector3 aim = aimDir;
        aim.y = 0f;
        if (aim.sqrMagnitude < 0.001f)
            aim = Vector3.forward;
        aim.Normalize();

        var plan = new StrikePlan
        {
            Type = type,
            Target = target,
            Aim = aim,
            Caller = playerPos,
            NukeSize = Mathf.Clamp(Settings.NukeSize.Value, 1f, 6f),
            Params = StrikeParams.From(type),
            Impacts = new Vector3[rounds],
            Times = new float[rounds],
        };
        AudioClip incClip = CustomSounds.Get(profile.Incoming);
        // Times are offsets from the moment the plan is executed. The first round lands after the
        // longer of the fall time and the incoming sample, plus 0.1 s: a 3 s fall with a 4.5 s
        // sample gives 4.6 s.
        float time = (incClip != null ? Mathf.Max(profile.FallTime, incClip.length) : profile.FallTime) + 0.1f;
        // Extra lead before the first launch leaves room for the flyby; Execute recognises it from
        // these times alone, since the flyby setting itself is not part of the plan.
        if (profile.IsNuke && Settings.JetFlyby.Value)
            time += Jet.Lead;
        if (type == StrikeType.PrecisionBomb && Settings.BomberFlyby.Value)
            time += Bomber.Lead;
        for (int i = 0; i < rounds; i++)
        {
            Vector3 at;
            if (i == 0 || spread <= 0f)
            {
                at = target;
            }
            else
            {
                // Scattered within the spread around the target; the first round lands on it.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * spread;
                at = target + new Vector3(offset.x, 0f, offset.y);
            }
            // Dropped onto the ground below by a raycast; where nothing is hit, the point keeps
            // the target's height.
            plan.Impacts[i] = SnapToGround(at, target.y);
            // Round i lands i intervals after the first, jittered by up to a tenth of an interval
            // either way. Example: first at 4.6 s with a 1 s interval puts round 2 between 6.5 and
            // 6.7 s.
            plan.Times[i] = time + i * interval + (i == 0 ? 0f : UnityEngine.Random.Range(-0.1f, 0.1f) * interval);
        }
        return plan;
    }

    /// <summary>Fly a planned strike: its rounds, the expected blasts for the sound, the flybys and the guns' report.</summary>
    public static Strike Execute(StrikePlan plan, bool isLocal)
    {
        StrikeProfile profile = StrikeProfile.For(plan.Type);
        Strike strike = new Strike(profile)
        {
            IsLocal = isLocal,
            _size = profile.IsNuke ? Mathf.Clamp(plan.NukeSize, 1f, 6f) : 1f,
            _p = plan.Params ?? StrikeParams.From(plan.Type),
        };
        strike.Type = plan.Type;
        float now = Time.time;
        AudioClip incClip = CustomSounds.Get(profile.Incoming);
        // Same fall as in Plan, so LaunchTime is ImpactTime minus this fall and an incoming sample
        // can end exactly at impact.
        float fall = incClip != null ? Mathf.Max(profile.FallTime, incClip.length) : profile.FallTime;
        // The flyby is inferred from the plan: the first round arrives at least the jet's lead
        // (less 0.05 s slack) after its fall. The bomber test below works the same way with the
        // bomber's lead.
        bool flyby = profile.IsNuke && plan.Times.Length > 0 && plan.Times[0] - fall >= Jet.Lead - 0.05f;
        bool bomber = plan.Type == StrikeType.PrecisionBomb && plan.Times.Length > 0 && plan.Times[0] - fall >= Bomber.Lead - 0.05f;
        for (int i = 0; i < plan.Impacts.Length; i++)
        {
            Vector3 impact = plan.Impacts[i];
            // Plan times are relative, so each receiver anchors them to its own clock at the
            // moment it executes the plan.
            float impactTime = now + plan.Times[i];
            // Direction of fire: from the caller to the target, flattened.
            Vector3 toward = (plan.Target - plan.Caller).WithY(0f).normalized;
            // A caller standing on the target gives no direction; the plan's aim, or else
            // Vector3.forward, is used.
            if (toward.sqrMagnitude < 0.001f)
                toward = plan.Aim.sqrMagnitude > 0.001f ? plan.Aim : Vector3.forward;
            // Launch point: behind the impact along the line of fire, placed for a jet or bomber drop where there is one.
            Vector3 launch = flyby
                ? impact - toward * Jet.ReleaseBack + Vector3.up * Jet.ReleaseHeight
                : bomber
                    ? impact - toward * Bomber.ReleaseBack + Vector3.up * Bomber.ReleaseHeight
                    : impact - toward * 45f + Vector3.up * 160f;
            strike._rounds.Add(new Round
            {
                Impact = impact,
                Launch = launch,
                ImpactTime = impactTime,
                LaunchTime = impactTime - fall,
                Arc = bomber,
            });
            strike.EndTime = Mathf.Max(strike.EndTime, impactTime);
            strike.FirstImpact = Mathf.Min(strike.FirstImpact, impactTime);

            // Only in a network lobby are the game's own explosion sounds near each impact
            // intercepted, until 6 s past impact. If the profile has its own sound clip they are
            // muted, otherwise replayed with this strike's loudness and range. A nuke's reach
            // grows with size: size 2 gives 4*2+6 = 14 m.
            if (Net.InLobby)
            {
                bool mutes = CustomSounds.Get(profile.Sound) != null;
                float reach = profile.IsNuke ? 4f * strike._size + 6f : 5f;
                SoundDelay.ExpectUntil(impact, mutes, strike._p.Loudness, strike._p.SoundRange,
                    impactTime + 6f, reach);
            }
        }
        Active.Add(strike);
        // Bomber and jet both fly from the lead round's launch point, horizontally toward its
        // impact, timed to its launch.
        if (bomber && strike._rounds.Count > 0)
        {
            Round lead = strike._rounds[0];
            Bomber.Run(lead.Launch, (lead.Impact - lead.Launch).WithY(0f), lead.LaunchTime);
        }
        if (flyby && strike._rounds.Count > 0)
        {
            Round lead = strike._rounds[0];
            Jet.Run(lead.Launch, (lead.Impact - lead.Launch).WithY(0f), lead.LaunchTime);
        }

        // The guns' report, heard at the player from the side away from the target.
        if (plan.Type == StrikeType.Artillery || plan.Type == StrikeType.Mortar)
        {
            Transform head = BoneLib.Player.Head;
            Vector3 listener = head != null ? head.position : plan.Caller;
            // Points from the target back past the caller, so the report comes from behind the
            // listener.
            Vector3 towardGuns = -(plan.Target - plan.Caller).WithY(0f);
            // Artillery always uses the synthetic distant guns; a mortar uses its launch sample
            // when that sample is loaded.
            AudioClip sound = plan.Type == StrikeType.Mortar ? CustomSounds.Get("mortarlaunch") : null;
            if (sound != null)
                Sfx.GunsFiring(sound, listener, towardGuns);
            else
                Sfx.DistantGuns(listener, towardGuns);
        }
        return strike;
    }

    /// <summary>Advance all strikes.</summary>
    public static void Tick()
    {
        // Reverse loop so RemoveAt does not skip the next strike.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            Active[i].Step();
            if (Active[i].Finished)
                Active.RemoveAt(i);
        }
    }

    /// <summary>Remove all shells (no effects, no sounds).</summary>
    public static void CancelAll()
    {
        // Missile shells are detached before being destroyed, as in Step; queued jet, bomber and
        // A10 runs are cleared too.
        foreach (Strike strike in Active)
            foreach (Round round in strike._rounds)
                if (round.Shell != null)
                {
                    if (round.IsMissile)
                        Missile.Detach(round.Shell);
                    Object.Destroy(round.Shell);
                }
        Active.Clear();
        Jet.Clear();
        Bomber.Clear();
        A10.Clear();
    }

    private void Step()
    {
        float now = Time.time;
        // Stays true only if every round was already done on entry, so a strike reports Finished
        // on the Step after its last detonation.
        bool allDone = true;
        foreach (Round round in _rounds)
        {
            if (round.Done)
                continue;
            allDone = false;

            // A shell exists only inside the flight window; a round whose whole window passes
            // between two frames gets no shell and just detonates below.
            if (round.Shell == null && now >= round.LaunchTime && now < round.ImpactTime)
            {
                if (_profile.IsNuke)
                {
                    round.Shell = Missile.Create();
                    round.IsMissile = round.Shell != null;
                }
                else if (Type == StrikeType.Mortar)
                {
                    round.Shell = MortarBomb.Create();
                    round.IsMortar = round.Shell != null;
                    round.Seed = Random.value * 10f; // Fixed for the round
                }
                else if (Type == StrikeType.PrecisionBomb)
                {
                    round.Shell = Bomb.Create();
                    round.IsBomb = round.Shell != null;
                    // A bomber's bomb can be followed by the bomb camera.
                    if (round.IsBomb && round.Arc && Settings.BombCam.Value)
                        BombCam.Start(round.Shell.transform, round.Launch, round.Impact, round.LaunchTime, round.ImpactTime);
                }
                // Fallback when the type has no model or it could not be created: a dark capsule,
                // larger for profiles with a radius over 10.
                if (round.Shell == null)
                {
                    round.Shell = Fx.Primitive(PrimitiveType.Capsule, new Color(0.12f, 0.12f, 0.11f), true, "RadioStrike_Shell");
                    float size = _profile.Radius > 10f ? 0.45f : 0.22f;
                    round.Shell.transform.localScale = new Vector3(size, size * 2.2f, size);
                }
                // The synthetic whistle is only attached when there's no sample played for the shell's approach.
                if (string.IsNullOrEmpty(_profile.Incoming))
                    Sfx.AttachWhistle(round.Shell, round.ImpactTime - now, _profile.WhistleStartHz, _profile.WhistleEndHz);
            }

            // Incoming sample: started so that it ends at the impact.
            if (!round.IncomingStarted && !string.IsNullOrEmpty(_profile.Incoming))
            {
                AudioClip incClip = CustomSounds.Get(_profile.Incoming);
                if (incClip == null)
                {
                    round.IncomingStarted = true; // Sample missing: nothing to play
                }
                else if (now >= round.ImpactTime - incClip.length)
                {
                    // Example: a 4.5 s sample on a round due at 20 s is attached at 15.5 s; if
                    // that moment has already passed, it is attached at once.
                    round.IncomingStarted = true;
                    Sfx.AttachClip(round.Shell, round.Impact, incClip, 40f, _profile.IncomingVolume);
                }
            }

            if (round.Shell != null)
            {
                // f runs from 0 to 1 over the flight, clamped by InverseLerp; squaring it means
                // the shell covers only a quarter of the path by half time.
                float f = Mathf.InverseLerp(round.LaunchTime, round.ImpactTime, now);
                float progress = f * f; // Missiles accelerate as they close in
                Vector3 pos = Vector3.Lerp(round.Launch, round.Impact, progress);
                Vector3 dir = (round.Impact - round.Launch).normalized;
                if (round.Arc)
                {
                    // A dropped bomb keeps its forward speed and falls ever faster.
                    Vector3 delta = round.Impact - round.Launch;
                    Vector3 flat = delta.WithY(0f);
                    Vector3 drop = new Vector3(0f, delta.y, 0f);
                    // Horizontal travel is linear and the drop quadratic, so the path is a
                    // parabola and dir is its tangent. Example: at f = 0.5 the bomb is half way
                    // across but only a quarter of the way down.
                    pos = round.Launch + flat * f + drop * (f * f);
                    dir = (flat + drop * (2f * f)).normalized;
                }
                round.Shell.transform.position = pos;
                if (round.IsMissile)
                {
                    Missile.Orient(round.Shell, dir);
                }
                else if (round.IsBomb)
                {
                    round.Shell.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                }
                else if (round.IsMortar)
                {
                    MortarBomb.Orient(round.Shell, dir, round.Seed);
                }
                else
                {
                    // Plain capsule: its long (up) axis is turned to point along the flight.
                    round.Shell.transform.rotation = Quaternion.FromToRotation(Vector3.up, -dir);
                }
            }

            // Detonates on the first Step at or after the impact time, so a late frame still
            // detonates at the planned point.
            if (now >= round.ImpactTime)
            {
                round.Done = true;
                if (round.Shell != null)
                {
                    if (round.IsMissile)
                        Missile.Detach(round.Shell);
                    Object.Destroy(round.Shell);
                }
                Detonate(round.Impact);
            }
        }
        Finished = allDone;
    }

    /// <summary>
    /// A single blast of the given strike type at a point, outside any strike.
    /// </summary>
    public static void DetonateAs(StrikeType type, Vector3 p)
    {
        try
        {
            // A throwaway strike with default params and size 1; it never enters Active and is
            // used only for its Detonate.
            new Strike(StrikeProfile.For(type)) { IsLocal = true, _size = 1f, _p = StrikeParams.From(type), Type = type }.Detonate(p);
        }
        catch (System.Exception e) { Main.Log.Warning("Detonate: " + e.Message); }
    }

    private void Detonate(Vector3 p)
    {
        StrikeParams P = _p;
        float scale = _profile.IsNuke ? _size : 1f;
        // Example: profile radius 8, nuke size 3 and a params radius of 1.5 give 36 m; non-nukes
        // ignore size.
        float radius = _profile.Radius * scale * P.Radius;

        Transform head = BoneLib.Player.Head;
        // With no player head dist is 0; PickSound then keeps the default sound and the far nuke
        // sound is skipped.
        float dist = head != null ? Vector3.Distance(head.position, p) : 0f;
        AudioClip boom = PickSound(p, dist);
        // The crater grows with the square root of nuke size and of the radius factor: size 4
        // doubles it.
        var area = new CraterInfo
        {
            Made = _profile.CraterRadius > 0f,
            Center = p,
            Radius = _profile.CraterRadius * (_profile.IsNuke ? Mathf.Sqrt(_size) : 1f) * Mathf.Sqrt(P.Radius),
        };
        bool bigSmoke = _profile.BigSmoke;
        // Handed to the effect spawners as a callback; the profile's BigSmoke and the params'
        // GroundSmoke decide which smoke kinds are added.
        void Smoke(GameObject go)
        {
            if (bigSmoke)
            {
                SmokeCloud.FromEffect(go, p, P);
                SmokeCloud.Aftermath(go, p, radius, P);
            }
            if (P.GroundSmoke)
            {
                SmokeCloud.FromCrater(go, area, P);
                SmokeCloud.Seep(go, p, radius, P);
            }
        }
        bool spawned = _profile.IsNuke
            ? Effects.SpawnNuke(p, _size, P, Smoke)
            : Effects.SpawnExplosion(_profile.Effect, p, boom != null, 1f, 1f, P, Smoke, 3f);
        if (boom != null)
            Effects.PlayDistant(boom, p, P.Loudness * _profile.Volume, P.SoundRange, 1f);
        // Beyond the close-sound range, a nuke also plays the far sample on top of its boom.
        if (_profile.IsNuke && dist > Settings.NukeCloseSoundRange.Value)
        {
            AudioClip distant = CustomSounds.Get("nukefar");
            if (distant != null)
                Effects.PlayDistant(distant, p, P.Loudness, P.SoundRange, 1f);
        }

        // No effect spawned: a simple fallback explosion.
        if (!spawned)
        {
            // Fallback visuals are capped at 14 m, and the synthetic explosion sound plays only
            // when no boom clip was picked, so the two never overlap.
            Fx.Explosion(p, Mathf.Min(radius, 14f));
            if (boom == null)
                Sfx.Explosion(p, radius);
            Blast.Explode(p, _profile, P);
        }

        if (!string.IsNullOrEmpty(_profile.Ring))
            EarRing.At(p, _profile.IsNuke ? Settings.NukeRingRange.Value : radius * 3f, _profile.Ring);

        if (Settings.DebrisEnabled.Value)
        {
            try { Debris.Spawn(p, Mathf.Min(radius, 30f), _profile.DebrisCount, _profile.DebrisSize, _profile.DebrisSpeed, P.Debris); }
            catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Debris: " + e.Message); }
        }
        try { Rumble.At(p, radius); }
        catch { }

        if (Settings.DebugLogging.Value)
            Main.Log.Msg($"{_profile.Name} hit {dist:0} m away (sound delay {dist / AirSound.SpeedOfSound:0.00}s), spawned={spawned}, dmg x{P.Damage:0.##}, radius x{P.Radius:0.##}, loud {P.Loudness:0.##}");
    }

    /// <summary>The blast sound: close to the player, one of the profile's close sounds may replace or join the default.</summary>
    private AudioClip PickSound(Vector3 p, float dist)
    {
        // Close means within the nuke close-range setting for nukes, the type's own close-range
        // setting when close sounds replace, and 150 m otherwise.
        AudioClip clip = CustomSounds.Get(_profile.Sound);
        if (_profile.CloseSounds == null || _profile.CloseSounds.Length == 0)
            return clip;
        float range = _profile.IsNuke ? Settings.NukeCloseSoundRange.Value
                    : _profile.CloseReplaces ? Settings.For(Type).CloseRange.Value : 150f;
        if (BoneLib.Player.Head == null || dist > range)
            return clip;
        // Replace the default with one of the close sounds.
        if (_profile.CloseReplaces)
        {
            // A close sound that fails to load falls back to the default clip.
            return CustomSounds.Get(_profile.CloseSounds[UnityEngine.Random.Range(0, _profile.CloseSounds.Length)]) ?? clip;
        }
        // Joining: the default and every loaded close sound are equally likely. Example: a default
        // plus two loaded close sounds gives each one a one-in-three chance.
        var list = new System.Collections.Generic.List<AudioClip>();
        if (clip != null) list.Add(clip);
        foreach (string f in _profile.CloseSounds)
        {
            AudioClip c = CustomSounds.Get(f);
            if (c != null)
                list.Add(c);
        }
        return list.Count > 0 ? list[UnityEngine.Random.Range(0, list.Count)] : clip;
    }

    private static Vector3 SnapToGround(Vector3 p, float fallbackY)
    {
        // Casts from 60 m above the point downward over 140 m, so ground from 60 m above to 80 m
        // below is found; trigger colliders are ignored.
        if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out RaycastHit hit, 140f, GroundMask, QueryTriggerInteraction.Ignore))
            return hit.point;
        p.y = fallbackY;
        return p;
    }
}
