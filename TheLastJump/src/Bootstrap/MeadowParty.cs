/*
 * Runs the jump-rope party on both sides of the connection. KeeperConversation decides from the
 * runner's feet which keeper is closest and drives a two-press prompt that starts the gathering.
 * MeadowGuest sends one input packet per tick and any power or trick request to the host. It moves
 * its own runner locally only while host messages are fresh, and presents the host's latest frame.
 * On the host, MeadowParty keeps one Runner per slot. Move simulates every runner, separates them,
 * then handles pickups, team bands and tricks. Judge reads the PreviousFeet and LastPass values
 * that Move refreshes, so each step calls Move before Judge.
 */
using System;
using UnityEngine;
using TheLastJump.Characters;
using TheLastJump.GameModes;
using TheLastJump.Networking;
using TheLastJump.Player;
using TheLastJump.PowerUps;
using TheLastJump.Rope;

namespace TheLastJump.Bootstrap
{
/// <summary>Tracks which of the two keepers the runner is standing by and opens the talk prompt, starting the
/// gathering on a second press.</summary>
internal sealed class KeeperConversation
{
    /// <summary>
    /// Half the distance between the keepers: they stand at x = -_anchor and x = +_anchor, with z =
    /// 0.
    /// </summary>
    readonly float _anchor;
    readonly RoundSettings _round;

    internal float TargetX { get; private set; }

    internal bool Near { get; private set; }

    internal bool Open { get; private set; }

    internal string Name => TargetX < 0f ? "Cinnamon" : "Honey";

    internal KeeperConversation(float halfSpan, RoundSettings round)
    {
        _anchor = halfSpan;
        _round = round;
    }

    internal void Step(ScoreChase game, Vector3 feet, bool grounded, bool blocked, bool pressed)
    {
        // Any runner at x <= 0, including exactly 0, belongs to the left keeper; with _anchor 4
        // and feet.x -0.3 the target is -4.
        float target = feet.x <= 0f ? -_anchor : _anchor;
        // Moving to the other keeper's side closes the prompt, so a prompt opened for one keeper
        // never carries over to the other.
        if (target != TargetX) Open = false;
        TargetX = target;

        var dx = feet.x - target;
        // Compares squared flat distances to avoid a square root; with _anchor 4, feet (3, 0, 1)
        // and TalkRadius 1.5, dx is -1 and 1 + 1 = 2 <= 2.25, so the runner is near.
        Near = game.CanStart && grounded && !blocked && dx * dx + feet.z * feet.z <= _round.TalkRadius * _round.TalkRadius;
        if (!Near || game.StartIssue != null)
        {
            Open = false;
            return;
        }

        if (!pressed) return;
        // The first press only opens the prompt and a later press tries to gather. If TryGather
        // fails, Open stays true and the next press retries.
        if (!Open) { Open = true; return; }
        if (game.TryGather(Near, _round.GatheringSeconds))
            Near = Open = false;
    }
}

/// <summary>A networked guest. It sends one movement frame per tick and its power and trick requests to the host,
/// and presents the host's broadcast.</summary>
internal sealed partial class MeadowGuest : IDisposable
{
    readonly MeadowLink _link;
    readonly MeadowFrame _incoming = new();
    readonly MeadowFrame _latest = new();
    readonly GuestClock _clock = new();
    readonly Courier _selected;
    readonly CourierAnimator _milla;
    readonly CourierAnimator _fenn;
    readonly RoundSettings _round;
    readonly RopeSettings _rope;
    readonly GuestMotion _motion;
    readonly PowerUps.PowerUpSettings _power;
    /// <summary>
    /// Send buffers are reused for every packet, so a tick allocates nothing; their sizes must
    /// match what the packet writers fill.
    /// </summary>
    readonly byte[] _input = new byte[MeadowMessages.InputSize];
    readonly byte[] _powerRequest = new byte[PowerPacket.RequestLength];
    readonly byte[] _trickRequest = new byte[TrickPacket.RequestLength];
    /// <summary>
    /// While null, Slot is -1, Frame is null, and SendTick and Present return at once.
    /// </summary>
    GuestGroup _group;
    GuestFeedback _feedback;
    RemoteParty _others;
    double _lastTick;
    double _lastMessage;

    internal MeadowGuest(MeadowLink link, PlayerMotor player, RoundSettings round, RopeSettings rope,
        PowerUps.PowerUpSettings power, GameObject milla, GameObject fenn)
    {
        _link = link;
        _selected = SceneFlow.Selected;
        _milla = milla.GetComponent<CourierAnimator>();
        _fenn = fenn.GetComponent<CourierAnimator>();
        _round = round;
        _rope = rope;
        _power = power;
        // Starts the silence timer at construction, so TimedOut counts from creation even before
        // any message arrives.
        _lastMessage = Time.realtimeSinceStartupAsDouble;
        _motion = new GuestMotion(player);
        milla.SetActive(false);
        fenn.SetActive(false);
        link.Message += Receive;
    }

    /// <summary>
    /// Takes the host's packets (sent from id 0): the header names this guest's seat and the
    /// sequence and this guest's last input the host took, and the state with its match and power
    /// sections follows. The first valid frame creates the group for the seat and its assignment;
    /// each frame then reconciles the predicted courier with the host's.
    /// </summary>
    void Receive(ulong peer, ArraySegment<byte> message)
    {
        var data = message.AsSpan();
        if (peer != 0ul || data.Length < 11) return;
        int slot = data[0];
        uint sequence = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data[1..]);
        uint acknowledged = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data[5..]);
        // The state body's length sits at byte 9; the match and power sections follow it.
        int body = 11 + System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[9..]);
        if (body > data.Length || !MeadowMessages.TryReadState(data[11..body], _incoming) || slot < 1 || slot >= _incoming.Capacity) return;
        int match = body + MatchSnapshot.Size(_incoming.Capacity);
        if (match > data.Length || !_incoming.Match.Read(data[body..], _incoming.Capacity) || !PowerPacket.Read(data[match..], _incoming)) return;
        var now = Time.realtimeSinceStartupAsDouble;
        _lastMessage = now;
        bool assigned = _group == null || _group.Slot != slot || _group.Assignment != _incoming[slot].Assignment;
        if (assigned)
        {
            if (_incoming[slot].Assignment == 0 || slot >= ScoreChase.MaxPlayerCount) return;
            _others?.Dispose();
            _group = new GuestGroup(slot, _incoming[slot].Assignment);
            _feedback = new GuestFeedback(_group, _round, _rope);
            _others = new RemoteParty(slot, _milla, _fenn);
            // The own courier, hidden while joining, shows once a seat is given.
            (_selected == Courier.Milla ? _milla : _fenn).gameObject.SetActive(true);
        }
        if (!_group.ReceiveFrame(_incoming)) return;
        _clock.Receive(sequence, _incoming.Seconds, now, _link.Ping(0ul));
        _latest.CopyFrom(_incoming);
        _motion.Confirm(_latest[slot], acknowledged, assigned);
        int count = 0;
        for (int i = 0; i < _latest.Capacity; i++) if (_latest[i].Occupied) count++;
        Count = count;
    }

    internal int Slot => _group?.Slot ?? -1;

    internal MeadowFrame Frame => _group == null ? null : _latest;

    internal int Count { get; private set; }

    internal int Loss => _clock.LossPercent;

    internal Transform Remote(int slot) => _others?.Root(slot);

    /// <summary>
    /// More than 12 seconds without a host message counts as timed out.
    /// </summary>
    internal bool TimedOut => Time.realtimeSinceStartupAsDouble - _lastMessage > 12d;

    internal void SendTick(float step, in MovementInput input, bool activate, in TrickAim aim)
    {
        if (_group == null || !_latest[_group.Slot].Playing || !_link.Connected) return;
        // A runner knocked out of a running round sends nothing at all, neither requests nor
        // movement.
        if (_latest.State == RoundState.Running && _latest.Match.Out(_group.Slot)) return;

        var power = _latest.Powers[_group.Slot];
        if (activate && _latest.State == RoundState.Running && power.PickupId != 0)
        {
            // A held kind of 4 or more is a trick and goes out as a trick request; lower kinds are
            // plain powers. The host's Activate splits on the same value.
            if ((byte)power.Held >= 4)
            {
                // Only single-target tricks with a chosen target carry that runner's assignment;
                // otherwise the field is 0.
                var assignment = aim.Target >= 0 && TrickRules.Single(power.Held) ? _latest[aim.Target].Assignment : 0;
                TrickPacket.Request(_trickRequest, _group.Assignment, power.PickupId, assignment, aim.Vector);
                // Requests go to id 0 with the last flag true, while the movement tick below uses
                // false.
                _link.Send(0ul, _trickRequest, _trickRequest.Length, true);
            }
            else
            {
                PowerPacket.Request(_powerRequest, _group.Assignment, power.PickupId);
                _link.Send(0ul, _powerRequest, _powerRequest.Length, true);
            }
        }

        // Predicts the runner locally only while the last host message is at most 0.2 seconds old;
        // after that the local runner is not stepped until messages resume.
        if (Time.realtimeSinceStartupAsDouble - _lastMessage <= 0.2)
        {
            var effect = _latest.Powers.Tricks.Motion(_group.Slot, _power.Tricks);
            _motion.Step(effect.Apply(input), step, effect.Speed, effect.Wind, _latest, _group.Slot);
        }

        // The tick rate is rounded from the step: a step of 0.02 s writes 50. If the write fails,
        // nothing is sent this tick.
        if (!_group.TryWriteTick(input, Mathf.RoundToInt(1f / step), _input)) return;
        // Reads back the packet just written and records its sequence number with the local
        // motion.
        if (MeadowMessages.TryReadInput(_input, out _, out var frame)) _motion.Record(frame.Sequence);
        _link.Send(0ul, _input, _input.Length, false);
    }

    internal bool Present(MeadowSession scene, bool menu, bool stats, bool pad)
    {
        if (_group == null) return false;

        var now = Time.realtimeSinceStartupAsDouble;
        // _lastTick starts at 0, so the first call sees the whole time since startup as elapsed.
        var elapsed = now - _lastTick;
        _lastTick = now;

        if (!_group.TryPresent(_clock.Estimate(now), elapsed, _round, _rope, out var live, out var sample)) return false;
        _others.Present(in sample, in live, _rope.Shape);
        return scene.PresentGuest(_feedback, in live, menu, stats, pad);
    }

    public void Dispose()
    {
        // Unhooks the handler added in the constructor so the link stops calling into a disposed
        // guest.
        _link.Message -= Receive;
        _others?.Dispose();
    }
}

/// <summary>The host's party on the meadow: seats guests, moves every runner, separates them, resolves dive shoves
/// and judges each runner against the rope.</summary>
internal sealed class MeadowParty : ITrickArena
{
    readonly ScoreChase _game;
    readonly RoundSettings _round;
    readonly RopeSettings _rope;
    /// <summary>
    /// Indexed by slot, with length game.Capacity. Slot 0 is the host's own runner and empty slots
    /// are null.
    /// </summary>
    readonly Runner[] _runners;
    readonly string _milla;
    readonly string _fenn;
    readonly PlayerMotor _local;

    internal sealed class Runner
    {
        public readonly PlayerMotor Motor;
        public readonly Courier Courier;

        // Null for the host's own motor and present for every guest.
        public readonly GameObject GuestRoot;
        public JumpJudge Judge;

        /// <summary>
        /// Feet position at the start of the current step, saved by Move before simulating.
        /// Contacts, judging and tricks measure movement from it.
        /// </summary>
        public Vector3 PreviousFeet;
        public readonly ControlReceiver Controls;
        /// <summary>
        /// Reset to None by every Move. Judge skips runners that already have a result, so each
        /// runner gets at most one verdict per step.
        /// </summary>
        public PassResult LastPass;

        // One bit per slot this motor has shoved during its dive.
        public int Shoved;

        public Runner(PlayerMotor motor, Courier courier, GameObject guestRoot = null)
        {
            Motor = motor;
            Courier = courier;
            GuestRoot = guestRoot;
            // Only guests get a receiver; Move feeds the local motor from localInput instead.
            if (guestRoot) Controls = new ControlReceiver();
        }
    }

    public int Count { get; private set; }
    public int Capacity => _runners.Length;
    public Runner this[int slot] => _runners[slot];

    public MeadowParty(ScoreChase game, RoundSettings round, RopeSettings rope, PlayerMotor local, Courier selection, GameObject milla, GameObject fenn)
    {
        _game = game;
        _round = round;
        _rope = rope;
        _local = local;
        _milla = milla.name;
        _fenn = fenn.name;
        _runners = new Runner[game.Capacity];
        _runners[0] = new Runner(local, selection);
        Count = 1;
        NewJudges();
    }

    public bool AtMeetingPoint(int slot)
    {
        var motor = _runners[slot].Motor;
        return _round.AtMeetingPoint(motor.transform.position, motor.Grounded);
    }

    /// <summary>
    /// True when no runner is playing, since 0 ready equals 0 active.
    /// </summary>
    public bool AllPresent() => CountReady(out var active) == active;

    internal int CountReady(out int active)
    {
        int ready = 0; active = 0;
        for (int i = 0; i < _runners.Length; i++)
        {
            if (_runners[i] == null || !_game.IsPlaying(i)) continue;
            active++;
            if (AtMeetingPoint(i)) ready++;
        }
        return ready;
    }

    JumpJudge NewJudge(int slot)
    {
        var controller = _runners[slot].Motor.GetComponent<CharacterController>();
        // Each judge is sized from its motor's controller capsule, so NewJudges must run again if
        // those dimensions change.
        return new JumpJudge(_game, slot, _rope, controller.height, controller.radius, controller.skinWidth);
    }

    public void NewJudges()
    {
        for (int i = 0; i < _runners.Length; i++)
            if (_runners[i] != null) _runners[i].Judge = NewJudge(i);
    }

    public bool Join(int slot, Courier courier, bool playing)
    {
        // Rejects slots that are out of range or already taken.
        if (slot < 0 || slot >= Capacity || _runners[slot] != null) return false;
        if (courier != Courier.Milla && courier != Courier.Fenn) return false;

        var spawn = ChooseSpawn();
        // Spawns with z > 0 face yaw 180, toward -z; a spawn at z 3 therefore faces the line z =
        // 0.
        var facing = Quaternion.Euler(0f, spawn.z > 0f ? 180 : 0, 0f);
        var root = new GameObject($"Guest {slot + 1}");
        // The root stays inactive until the motor, model, judge and playing flag are set, so
        // nothing under it runs half-configured.
        root.SetActive(false);
        var motor = _local.CreateGuest(root.transform, spawn, facing);
        motor.name = $"Courier {slot + 1}";
        var milla = motor.transform.Find(_milla);
        var fenn = motor.transform.Find(_fenn);
        milla.gameObject.SetActive(courier == Courier.Milla);
        fenn.gameObject.SetActive(courier == Courier.Fenn);
        (courier == Courier.Milla ? milla : fenn).GetComponent<CourierColours>().Wear(slot);

        var runner = new Runner(motor, courier, root);
        _runners[slot] = runner;
        runner.Judge = NewJudge(slot);
        _game.SetPlaying(slot, playing);
        root.SetActive(true);
        Count++;
        return true;
    }

    public void Leave(int slot)
    {
        var runner = _runners[slot];
        // The host's runner has no GuestRoot, so slot 0 can never be removed here.
        if (runner == null || !runner.GuestRoot) return;
        _runners[slot] = null;
        // Deactivating first hides the guest at once, because Destroy only takes effect at the end
        // of the frame.
        runner.GuestRoot.SetActive(false);
        UnityEngine.Object.Destroy(runner.GuestRoot);
        _game.ReleaseSlot(slot);
        Count--;
    }

    /// <summary>Places the host's own motor at a free spawn point as if it had just arrived.</summary>
    internal void Arrive()
    {
        var spawn = ChooseSpawn(true);
        var frame = new MotionFrame(0d, spawn, spawn.z > 0f ? 180 : 0, MovementState.Grounded, 0f, 0f);
        _local.FollowHost(in frame, true, false);
    }

    /// <summary>
    /// Tries each offset in order, shifting every spawn point along x. A candidate qualifies when
    /// its nearest runner, measured flat, is at least SpawnClearance away, and an arriving host
    /// ignores itself. The first offset with any qualifying point returns one of them chosen
    /// uniformly. If none qualify, it returns the candidate farthest from everyone. With no other
    /// runners, every candidate qualifies.
    /// </summary>
    internal Vector3 ChooseSpawn(bool arrivingHost = false)
    {
        var need = _round.SpawnClearance * _round.SpawnClearance;
        var best = -1f;
        var fallback = default(Vector2);
        foreach (var offset in _round.SpawnOffsets)
        {
            int ties = 0; var choice = default(Vector2);
            foreach (var point in _round.SpawnPoints)
            {
                var candidate = point + new Vector2(offset, 0f);
                var near = float.MaxValue;
                foreach (var runner in _runners)
                    if (runner != null && (!arrivingHost || runner.Motor != _local))
                    {
                        var feet = runner.Motor.transform.position;
                        near = Mathf.Min(near, (candidate - new Vector2(feet.x, feet.z)).sqrMagnitude);
                    }
                // The k-th qualifying point replaces the choice with chance 1/k; for example the
                // third wins when Range(0, 3) gives 0, so all qualifiers end up equally likely.
                if (near >= need && UnityEngine.Random.Range(0, ++ties) == 0) choice = candidate;
                // best starts at -1, so the first candidate always becomes the fallback.
                if (near > best) { fallback = candidate; best = near; }
            }
            if (ties > 0) return _local.FindGround(choice);
        }
        return _local.FindGround(fallback);
    }

    public bool AcceptInput(int slot, in ControlFrame input)
    {
        if (slot < 0 || slot >= Capacity) return false;
        var receiver = _runners[slot]?.Controls;
        // Empty slots and the host's slot have no receiver and are refused.
        return receiver != null && receiver.Accept(input, _game.CanCompete(slot));
    }

    internal bool Activate(int slot, uint pickup, in TrickAim aim)
    {
        // The unsigned casts also reject negative slots.
        if ((uint)slot >= (uint)Capacity || _game.State != RoundState.Running || !_game.CanCompete(slot) || _game.Effects == null) return false;
        if ((byte)_game.Effects.Status(slot).Held < 4) return _game.Activate(slot, pickup);
        return _game.Effects.TryCast(this, slot, pickup, in aim);
    }

    public bool RunnerAt(int slot, out TrickRunner runner)
    {
        runner = default;
        if ((uint)slot >= (uint)Capacity || _runners[slot] == null || !_game.CanCompete(slot)) return false;
        var motor = _runners[slot].Motor;
        runner = new TrickRunner(TrickRules.Flat(motor.transform.position), TrickRules.Flat(_runners[slot].PreviousFeet), motor.State, _game.TeamOf(slot));
        return true;
    }

    public float FootClearance(int slot) => _runners[slot].Motor.Clearance();

    public void Toss(int slot, Vector2 direction, float distance) => _runners[slot].Motor.Toss(direction, distance);

    public void Exchange(int first, int second)
    {
        var a = _runners[first]; var b = _runners[second];
        var feetA = a.Motor.transform.position;
        var feetB = b.Motor.transform.position;
        var groundedA = a.Motor.Grounded;
        // A's feet and grounded state are saved before A moves, because B is placed from them
        // afterwards.
        a.Motor.PlaceAfterSwap(feetB, b.Motor.Grounded);
        b.Motor.PlaceAfterSwap(feetA, groundedA);
        // PreviousFeet swaps too; otherwise the next interpolation from PreviousFeet to the new
        // position would sweep across the gap between the two runners.
        a.PreviousFeet = feetB; b.PreviousFeet = feetA;
    }

    public void Move(float seconds, MovementInput localInput)
    {
        // Powers only act while the round is running.
        var powers = _game.State == RoundState.Running ? _game.Effects : null;
        for (int i = 0; i < _runners.Length; i++)
        {
            var runner = _runners[i];
            if (runner == null) continue;
            runner.PreviousFeet = runner.Motor.transform.position;
            var input = runner.Motor.IsLocal ? localInput : runner.Controls.Consume(seconds, _round.MaxInputAge);

            bool active = _game.CanCompete(i);
            // Runners out of competition are still simulated, with empty input.
            if (!active) input = default;
            if (active && powers != null && _game.Rules.Tricks != TrickSet.None)
            {
                var effect = powers.Movement(i);
                runner.Motor.Simulate(seconds, effect.Apply(input), effect.Speed, effect.Wind);
            }
            else runner.Motor.Simulate(seconds, input);

            // Done before contacts, so a runner whose dive ended this step can be shoved by a new
            // dive later.
            if (!runner.Motor.DivingThisStep) runner.Shoved = 0;
            runner.LastPass = PassResult.None;
        }
        // A lone runner has nothing to collide with.
        if (Count > 1) ResolveContacts();

        for (int i = 0; i < _runners.Length; i++)
        {
            var runner = _runners[i];
            if (runner == null || !_game.CanCompete(i)) continue;
            powers?.TryCollect(i, runner.Motor.transform.position, runner.Motor.Grounded);

            // Bands are picked only before the start in pick mode and while grounded. 0.9025 is
            // 0.95 squared, so a runner within 0.95 of a station takes that team.
            if (_game.CanStart && _game.Rules.Teams == TeamMode.Pick && runner.Motor.Grounded)
            {
                var feet = runner.Motor.transform.position;
                var flat = new Vector2(feet.x, feet.z);
                for (int t = 1; t <= _game.Rules.TeamCount; t++)
                    if ((flat - Characters.TeamBands.Station(t)).sqrMagnitude <= 0.9025f)
                        _game.TakeBand(i, t);
            }
        }

        // Tricks step last, so they see positions after movement and separation.
        powers?.Tricks.Step(this, seconds);
    }

    /// <summary>Separates runners that are in control, and lets a diver shove the runner he sweeps into once per
    /// dive.</summary>
    void ResolveContacts()
    {
        // Three passes let a separation that pushes a runner into a third one be settled too. Dive
        // shoves happen only on pass 0, so they are counted once per step.
        const int passes = 3;
        for (int pass = 0; pass < passes; pass++)
        {
            for (int a = 0; a < _runners.Length; a++)
            {
                var first = _runners[a]; if (first == null || !first.Motor.InControl || !_game.CanCompete(a)) continue;
                for (int b = a + 1; b < _runners.Length; b++)
                {
                    var second = _runners[b]; if (second == null || !second.Motor.InControl || !_game.CanCompete(b)) continue;
                    if (!first.Motor.DivingThisStep && !second.Motor.DivingThisStep)
                        CourierContact.Separate(first.Motor, second.Motor, first.PreviousFeet, second.PreviousFeet);
                    else if (pass == 0 && MatchRules.MayAffect(a, b,
                        _game.TeamOf(a), _game.TeamOf(b), _game.Rules.TeamAttack)
                        && CourierContact.Swept(first.Motor, second.Motor, second.PreviousFeet - first.PreviousFeet))
                    {
                        DivePush(first, second, b);
                        DivePush(second, first, a);
                    }
                }
            }
        }
    }

    static void DivePush(Runner source, Runner target, int slot)
    {
        // Slot 2 uses bit 4; a second contact with the same slot during the same dive is ignored.
        if (!source.Motor.DivingThisStep || (source.Shoved & (1 << slot)) != 0) return;
        source.Shoved |= 1 << slot;
        target.Motor.Shove(source.Motor.transform.forward);
    }

    /// <summary>
    /// from and to are fractions of the step. Feet are interpolated between PreviousFeet and the
    /// current position to match the rope poses before and after.
    /// </summary>
    public void Judge(RopePose before, RopePose after, float from, float to)
    {
        foreach (var runner in _runners)
        {
            if (runner == null || runner.LastPass != PassResult.None) continue;
            var motor = runner.Motor;
            var feet = runner.PreviousFeet;
            var now = motor.transform.position;
            runner.LastPass = runner.Judge.Resolve(
                Vector3.Lerp(feet, now, from), Vector3.Lerp(feet, now, to), motor.InControl, before, after);
            // A hit launches the runner with half the rope's span.
            if (runner.LastPass == PassResult.Hit) motor.Launch(_rope.Span * 0.5f);
        }
    }
}
}
