// Stand-in for Celeste's Player: plain movement (run, gravity, jump, dash, dream dash), the state machine, dummy walking, triggers, camera, death and respawn.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public enum Facings { Right = 1, Left = -1 }

    public enum PlayerSpriteMode { Madeline }

    [Tracked]
    public class Player : Actor {
        public enum IntroTypes { Transition, Respawn, None }

        // Nothing enters StCassetteFly; src/ only compares the state against it, so it has no callbacks.
        public const int StNormal = 0, StDash = 2, StPickup = 8, StDreamDash = 9, StDummy = 11, StReflectionFall = 18,
            StCassetteFly = 21;

        public const float MaxRun = 90f, RunAccel = 1000f, RunReduce = 400f, AirMult = 0.65f, Gravity = 900f,
            HalfGravThreshold = 40f, MaxFall = 160f, JumpSpeed = -105f, JumpHBoost = 40f, VarJumpTime = 0.2f,
            JumpGraceTime = 0.1f, DashSpeed = 240f, EndDashSpeed = 160f, EndDashUpMult = 0.75f, DashTime = 0.15f,
            DashCooldown = 0.2f, DashAttackTime = 0.3f, DreamDashSpeed = 240f, WalkSpeed = 64f, DuckFriction = 500f,
            ClimbMaxStamina = 110f, ReflectionFallSpeed = 320f;

        public Vector2 Speed;
        public int Dashes = 1;
        public float Stamina = ClimbMaxStamina;
        public Facings Facing = Facings.Right;
        public StateMachine StateMachine;
        public Leader Leader;
        public Sprite Sprite;
        public PlayerSpriteMode DefaultSpriteMode;
        public IntroTypes IntroType = IntroTypes.Transition;
        public Vector2 DashDir;
        public Vector2? OverrideDashDirection;
        public Holdable Holding;
        public bool Dead, AutoJump, ForceCameraUpdate, DummyMoving;
        public bool DummyAutoAnimate = true, DummyGravity = true, DummyFriction = true, DummyMaxspeed = true;
        public float AutoJumpTimer;

        private Level level;
        private bool onGround, launched;
        private int moveX;
        private float dashCooldownTimer, dashTimer, dashAttackTimer, varJumpTimer, varJumpSpeed, jumpGraceTimer;
        private float explodeLaunchBoostTimer, dreamDashCanEndTimer;
        private Vector2 beforeDashSpeed;
        private readonly Hitbox normalHitbox = new Hitbox(8f, 11f, -4f, -11f);
        private readonly Hitbox duckHitbox = new Hitbox(8f, 6f, -4f, -6f);
        private readonly HashSet<Trigger> triggersInside = new HashSet<Trigger>();
        private readonly Collision onCollideH, onCollideV;

        public Player(Vector2 position, PlayerSpriteMode spriteMode) : base(position) {
            onCollideH = OnCollideH;
            onCollideV = OnCollideV;
            On.Celeste.Player.Chain(CtorBody)(this, position, spriteMode);
        }

        private static void CtorBody(Player self, Vector2 position, PlayerSpriteMode spriteMode) => self.Init(position, spriteMode);

        private void Init(Vector2 position, PlayerSpriteMode spriteMode) {
            Position = position;
            DefaultSpriteMode = spriteMode;
            Collider = normalHitbox;
            Depth = 0;
            Tag = Tags.Persistent;
            SquishCallback = OnSquish;
            Add(Leader = new Leader(new Vector2(0f, -8f)));
            if (GFX.SpriteBank != null)
                Add(Sprite = GFX.SpriteBank.Create("player"));
            // Celeste registers callbacks for nearly all of its 26 states, including climbing,
            // boosting and the intro states. Only these six get any here.
            StateMachine = new StateMachine(26);
            StateMachine.SetCallbacks(StNormal, NormalUpdate, null, NormalBegin, null);
            StateMachine.SetCallbacks(StDash, DashUpdate, null, DashBegin, DashEnd);
            StateMachine.SetCallbacks(StPickup, PickupUpdate);
            StateMachine.SetCallbacks(StDreamDash, DreamDashUpdate, null, DreamDashBegin, DreamDashEnd);
            StateMachine.SetCallbacks(StDummy, DummyUpdate, null, DummyBegin, null);
            StateMachine.SetCallbacks(StReflectionFall, ReflectionFallUpdate, null, ReflectionFallBegin, null);
            Add(StateMachine);
        }

        // State and values

        public int MaxDashes => level?.Session?.Inventory.Dashes ?? 1;
        public bool IsTired => Stamina < 20f;
        public bool Ducking {
            get => Collider == duckHitbox;
            set => Collider = value ? duckHitbox : normalHitbox;
        }
        public bool CanUnDuck {
            get {
                if (!Ducking)
                    return true;
                Collider was = Collider;
                Collider = normalHitbox;
                bool free = !CollideCheck<Solid>();
                Collider = was;
                return free;
            }
        }
        public bool DashAttacking => dashAttackTimer > 0f;
        public bool CanDash => Input.Dash.Pressed && dashCooldownTimer <= 0f && Dashes > 0;
        public bool InControl => StateMachine.State != StDummy;
        public Vector2 CameraTarget {
            get {
                // Celeste shifts the camera target by the camera anchor, the camera offset and the
                // lock mode. Here the target only centres a 320 by 180 view on the player and
                // clamps it to the room.
                Vector2 at = Position + new Vector2(-160f, -90f);
                return level != null ? level.ClampCamera(at) : at;
            }
        }
        public Vector2 LiftBoost {
            get {
                Vector2 v = LiftSpeed;
                if (Math.Abs(v.X) > 250f)
                    v.X = 250f * Math.Sign(v.X);
                if (v.Y > 0f)
                    v.Y = 0f;
                else if (v.Y < -130f)
                    v.Y = -130f;
                return v;
            }
        }

        public bool RefillDash() {
            if (Dashes < MaxDashes) {
                Dashes = MaxDashes;
                return true;
            }
            return false;
        }

        public bool RefillStamina() {
            bool low = Stamina < 20f;
            Stamina = ClimbMaxStamina;
            return low;
        }

        public FMOD.Studio.EventInstance Play(string sound, string param = null, float value = 0f) {
            return param == null ? Audio.Play(sound, Center) : Audio.Play(sound, Center, param, value);
        }

        // Scene

        public override void Added(Scene scene) {
            base.Added(scene);
            level = scene as Level;
            // Celeste enters a separate intro state for each intro type, such as respawn or
            // walk-in. Here any type but Transition just refills dashes and switches to the normal
            // state, while Transition keeps the current state.
            if (IntroType != IntroTypes.Transition) {
                Dashes = MaxDashes;
                StateMachine.State = StNormal;
            }
            IntroType = IntroTypes.Transition;
        }

        public override void Removed(Scene scene) {
            foreach (Trigger t in triggersInside) {
                t.Triggered = false;
                t.OnLeave(this);
            }
            triggersInside.Clear();
            base.Removed(scene);
        }

        public override void Update() {
            level = Scene as Level;
            float dt = Engine.DeltaTime;
            moveX = InControl ? Input.MoveX.Value : 0;
            if (dashCooldownTimer > 0f)
                dashCooldownTimer -= dt;
            if (dashAttackTimer > 0f)
                dashAttackTimer -= dt;
            if (varJumpTimer > 0f)
                varJumpTimer -= dt;
            if (explodeLaunchBoostTimer > 0f)
                explodeLaunchBoostTimer -= dt;
            if (AutoJumpTimer > 0f) {
                if (AutoJump) {
                    AutoJumpTimer -= dt;
                    if (AutoJumpTimer <= 0f)
                        AutoJump = false;
                } else
                    AutoJumpTimer = 0f;
            }

            onGround = StateMachine.State != StDreamDash && Speed.Y >= 0f && OnGround();
            if (onGround) {
                jumpGraceTimer = JumpGraceTime;
                if (dashCooldownTimer <= 0f && StateMachine.State != StDash)
                    RefillDash();
                RefillStamina();
            } else if (jumpGraceTimer > 0f)
                jumpGraceTimer -= dt;

            base.Update();
            if (Dead || Scene == null)
                return;

            if (StateMachine.State != StDreamDash) {
                MoveH(Speed.X * dt, onCollideH);
                MoveV(Speed.Y * dt, onCollideV);
            }

            if (Holding != null)
                Holding.Carry(Position + new Vector2(0f, -12f));

            UpdateSprite();
            if (level != null) {
                EnforceBounds();
                if (Dead || Scene == null)
                    return;
                if (InControl || ForceCameraUpdate)
                    level.Camera.Position += (CameraTarget - level.Camera.Position) * (1f - (float)Math.Pow(0.01f, dt));
            }
            UpdateTriggers();
        }

        /// <summary>
        /// In Celeste, an edge that borders another room starts a transition into that room. Here
        /// the left and right bounds always act as walls. Dropping below the bottom kills, except
        /// in the dummy and reflection fall states.
        /// </summary>
        private void EnforceBounds() {
            Rectangle b = level.Bounds;
            if (Left < b.Left) {
                Left = b.Left;
                Speed.X = Math.Max(0f, Speed.X);
            } else if (Right > b.Right) {
                Right = b.Right;
                Speed.X = Math.Min(0f, Speed.X);
            }
            if (Top > b.Bottom) {
                int st = StateMachine.State;
                if (st == StDummy || st == StReflectionFall) {
                    Top = b.Bottom;
                    Speed.Y = 0f;
                } else
                    Die(Vector2.Zero);
            }
        }

        private void UpdateTriggers() {
            foreach (Entity e in new List<Entity>(Scene.Tracker.GetEntities<Trigger>())) {
                Trigger t = (Trigger)e;
                if (Scene == null)
                    return;
                if (CollideCheck(t)) {
                    if (!t.Triggered) {
                        t.Triggered = true;
                        triggersInside.Add(t);
                        t.OnEnter(this);
                    }
                    t.OnStay(this);
                } else if (triggersInside.Contains(t)) {
                    t.Triggered = false;
                    triggersInside.Remove(t);
                    t.OnLeave(this);
                }
            }
            triggersInside.RemoveWhere(t => t.Scene == null);
        }

        private void UpdateSprite() {
            if (Sprite == null)
                return;
            int st = StateMachine.State;
            if (st == StDummy && !DummyAutoAnimate)
                return;
            // Celeste picks from many more animations, such as climbing, wall sliding, pushing and
            // looking up. This stub only chooses among dash, duck, idle, walk, run, jump and fall.
            if (st == StDreamDash || st == StReflectionFall || (!InControl && st != StDummy))
                return;
            string anim;
            if (st == StDash)
                anim = "dash";
            else if (onGround || OnGround()) {
                if (Ducking)
                    anim = "duck";
                else if (Math.Abs(Speed.X) <= 25f && (moveX == 0 || st == StDummy) && !DummyMoving)
                    anim = "idle";
                else
                    anim = st == StDummy ? (Math.Abs(Speed.X) > WalkSpeed + 1f ? "runFast" : "walk") : "runFast";
            } else
                anim = Speed.Y < 0f ? "jumpFast" : "fallFast";
            PlayAnim(anim);
        }

        private void PlayAnim(string anim) {
            if (Sprite != null && Sprite.Has(anim) && Sprite.CurrentAnimationID != anim)
                Sprite.Play(anim);
        }

        // Collisions

        private void OnCollideH(CollisionData data) {
            if (!DashCollide(data, Vector2.UnitX * Math.Sign(Speed.X), data.Direction.X == Math.Sign(DashDir.X)))
                Speed.X = 0f;
        }

        private void OnCollideV(CollisionData data) {
            if (DashCollide(data, Vector2.UnitY * Math.Sign(Speed.Y), data.Direction.Y == Math.Sign(DashDir.Y)))
                return;
            if (Speed.Y < 0f)
                varJumpTimer = 0f;
            Speed.Y = 0f;
        }

        // A dash into a dream block starts a dream dash; a dash along its direction into a platform calls its
        // OnDashCollide. True when the player is not stopped by the hit.
        private bool DashCollide(CollisionData data, Vector2 dir, bool alongDash) {
            if (StateMachine.State == StDash && DreamDashCheck(dir)) {
                StateMachine.State = StDreamDash;
                dashAttackTimer = 0f;
                return true;
            }
            if (!DashAttacking || data.Hit?.OnDashCollide == null || !alongDash)
                return false;
            DashCollisionResults result = data.Hit.OnDashCollide(this, data.Direction);
            if (result == DashCollisionResults.Rebound) {
                Rebound(-(int)dir.X);
                return true;
            }
            return result == DashCollisionResults.Ignore;
        }

        protected override void OnSquish(CollisionData data) {
            if (!TrySquishWiggle(data))
                Die(Vector2.Zero);
        }

        public void Rebound(int direction = 0) {
            Speed.X = direction * 120f;
            Speed.Y = -120f;
            varJumpSpeed = Speed.Y;
            varJumpTimer = 0.15f;
            AutoJump = true;
            AutoJumpTimer = 0f;
            dashAttackTimer = 0f;
            if (StateMachine.State == StDash)
                StateMachine.State = StNormal;
        }

        private bool DreamDashCheck(Vector2 dir) {
            bool allowed = level?.Session?.Inventory.DreamDash ?? true;
            if (!allowed || !DashAttacking || (dir.X != Math.Sign(DashDir.X) && dir.Y != Math.Sign(DashDir.Y)))
                return false;
            return CollideFirst<DreamBlock>(Position + dir) != null;
        }

        // Normal

        private void NormalBegin() { }

        /// <summary>
        /// Celeste's normal state also handles climbing, wall jumps, wall slides, super jumps, fast
        /// falling and grabbing items. This one only runs, ducks, applies gravity, jumps from the
        /// ground or within the grace time, and drops a held item.
        /// </summary>
        private int NormalUpdate() {
            float dt = Engine.DeltaTime;
            if (CanDash)
                return StartDash();

            if (onGround && Input.MoveY.Value == 1 && Speed.Y >= 0f)
                Ducking = true;
            else if (Ducking && CanUnDuck && (!onGround || Input.MoveY.Value != 1))
                Ducking = false;

            if (Ducking && onGround)
                Speed.X = Calc.Approach(Speed.X, 0f, DuckFriction * dt);
            else {
                float mult = onGround ? 1f : AirMult;
                if (Math.Abs(Speed.X) > MaxRun && Math.Sign(Speed.X) == moveX)
                    Speed.X = Calc.Approach(Speed.X, MaxRun * moveX, RunReduce * mult * dt);
                else
                    Speed.X = Calc.Approach(Speed.X, MaxRun * moveX, RunAccel * mult * dt);
            }
            if (moveX != 0)
                Facing = (Facings)moveX;

            if (!onGround) {
                float mult = Math.Abs(Speed.Y) < HalfGravThreshold && (Input.Jump.Check || AutoJump) ? 0.5f : 1f;
                Speed.Y = Calc.Approach(Speed.Y, MaxFall, Gravity * mult * dt);
            }
            if (varJumpTimer > 0f) {
                if (AutoJump || Input.Jump.Check)
                    Speed.Y = Math.Min(Speed.Y, varJumpSpeed);
                else
                    varJumpTimer = 0f;
            }
            if (Input.Jump.Pressed && jumpGraceTimer > 0f)
                Jump();

            if (Holding != null && !Input.GrabCheck) {
                Holding.Release(Vector2.UnitX * (int)Facing);
                Holding = null;
            }
            return StNormal;
        }

        /// <summary>
        /// The particles argument is ignored here. Celeste spawns dust and squashes the sprite when
        /// it is true.
        /// </summary>
        public void Jump(bool particles = true, bool playSfx = true) {
            Input.Jump.ConsumeBuffer();
            jumpGraceTimer = 0f;
            varJumpTimer = VarJumpTime;
            AutoJump = false;
            dashAttackTimer = 0f;
            Speed.X += JumpHBoost * moveX;
            Speed.Y = JumpSpeed;
            Speed += LiftBoost;
            varJumpSpeed = Speed.Y;
            if (playSfx)
                Play("event:/char/madeline/jump");
        }

        // Dash

        public int StartDash() {
            Dashes = Math.Max(0, Dashes - 1);
            Input.Dash.ConsumeBuffer();
            return StDash;
        }

        private Vector2 AimDirection() {
            Vector2 v = new Vector2(Input.MoveX.Value, Input.MoveY.Value);
            if (v == Vector2.Zero && Input.Aim != null)
                v = Input.Aim.Value;
            if (v == Vector2.Zero)
                v = Vector2.UnitX * (int)Facing;
            v = new Vector2(Math.Sign(v.X), Math.Sign(v.Y));
            return Vector2.Normalize(v);
        }

        /// <summary>
        /// Celeste freezes the game briefly and sets the dash speed a frame later, in a coroutine.
        /// Here the speed is set at once. The red dash sound plays even with two dashes, where
        /// Celeste plays the pink one.
        /// </summary>
        private void DashBegin() {
            launched = false;
            dashCooldownTimer = DashCooldown;
            dashTimer = DashTime;
            dashAttackTimer = DashAttackTime;
            beforeDashSpeed = Speed;
            Ducking = false;
            Vector2 dir = OverrideDashDirection ?? AimDirection();
            if (dir != Vector2.Zero)
                dir.Normalize();
            Vector2 speed = dir * DashSpeed;
            if (Math.Sign(beforeDashSpeed.X) == Math.Sign(speed.X) && Math.Abs(beforeDashSpeed.X) > Math.Abs(speed.X))
                speed.X = beforeDashSpeed.X;
            Speed = speed;
            DashDir = dir;
            if (dir.X != 0f)
                Facing = (Facings)Math.Sign(dir.X);
            Play(Facing == Facings.Right ? "event:/char/madeline/dash_red_right" : "event:/char/madeline/dash_red_left");
            PlayAnim("dash");
        }

        private int DashUpdate() {
            dashTimer -= Engine.DeltaTime;
            if (dashTimer > 0f)
                return StateMachine.State;
            if (DashDir.Y <= 0f)
                Speed = DashDir * EndDashSpeed;
            if (Speed.Y < 0f)
                Speed.Y *= EndDashUpMult;
            return StNormal;
        }

        private void DashEnd() { }

        // Dream dash

        private void DreamDashBegin() {
            if (DashDir == Vector2.Zero)
                DashDir = Vector2.UnitX * (int)Facing;
            Speed = DashDir * DreamDashSpeed;
            dreamDashCanEndTimer = 0.1f;
            Play("event:/char/madeline/dreamblock_enter");
            PlayAnim("dreamDashIn");
        }

        private void DreamDashEnd() {
            RefillDash();
            Play("event:/char/madeline/dreamblock_exit");
            PlayAnim("dreamDashOut");
        }

        public int DreamDashUpdate() => On.Celeste.Player.Chain(DreamDashUpdateBody)(this);

        private static int DreamDashUpdateBody(Player self) => self.DoDreamDashUpdate();

        private int DoDreamDashUpdate() {
            NaiveMove(Speed * Engine.DeltaTime);
            if (dreamDashCanEndTimer > 0f)
                dreamDashCanEndTimer -= Engine.DeltaTime;
            if (CollideFirst<DreamBlock>() != null)
                return StDreamDash;
            if (DreamDashedIntoSolid()) {
                Die(Vector2.Zero);
                return StNormal;
            }
            if (dreamDashCanEndTimer <= 0f) {
                if (Input.Jump.Pressed && DashDir.X != 0f) {
                    Jump(true, true);
                    Speed.X = DashDir.X * (MaxRun + JumpHBoost);
                } else if (DashDir.Y < 0f)
                    Speed.Y *= EndDashUpMult;
                return StNormal;
            }
            return StDreamDash;
        }

        // A short nudge can free the player; otherwise the dream dash ended inside a solid.
        private bool DreamDashedIntoSolid() {
            if (!CollideCheck<Solid>())
                return false;
            for (int d = 1; d <= 5; d++)
                foreach (Vector2 off in new[] { new Vector2(0, -d), new Vector2(0, d), new Vector2(-d, 0), new Vector2(d, 0) })
                    if (!CollideCheck<Solid>(Position + off)) {
                        Position += off;
                        return false;
                    }
            return true;
        }

        // Other states

        private int PickupUpdate() => StNormal;

        private void ReflectionFallBegin() {
            Speed.X = 0f;
            Ducking = false;
        }

        private int ReflectionFallUpdate() {
            Speed.X = 0f;
            Speed.Y = Calc.Approach(Speed.Y, ReflectionFallSpeed, Gravity * Engine.DeltaTime);
            if (Speed.Y >= 0f && OnGround())
                return StNormal;
            return StReflectionFall;
        }

        private bool Pickup(Holdable pickup) {
            if (Holding != null || !pickup.Check(this) || !pickup.Pickup(this))
                return false;
            Ducking = false;
            Holding = pickup;
            return true;
        }

        // Dummy

        private void DummyBegin() {
            DummyMoving = false;
            DummyGravity = true;
            DummyAutoAnimate = true;
        }

        private int DummyUpdate() {
            float dt = Engine.DeltaTime;
            if (!DummyMoving) {
                if (Math.Abs(Speed.X) > MaxRun && DummyMaxspeed)
                    Speed.X = Calc.Approach(Speed.X, MaxRun * Math.Sign(Speed.X), 2500f * dt);
                if (DummyFriction)
                    Speed.X = Calc.Approach(Speed.X, 0f, 1000f * dt);
            }
            if (DummyGravity) {
                float mult = Math.Abs(Speed.Y) < HalfGravThreshold && AutoJump ? 0.5f : 1f;
                Speed.Y = Calc.Approach(Speed.Y, MaxFall, Gravity * mult * dt);
            }
            if (varJumpTimer > 0f) {
                if (AutoJump)
                    Speed.Y = Math.Min(Speed.Y, varJumpSpeed);
                else
                    varJumpTimer = 0f;
            }
            return StDummy;
        }

        public IEnumerator DummyWalkTo(float x, bool walkBackwards = false, float speedMultiplier = 1f, bool keepWalkingIntoWalls = false) {
            StateMachine.State = StDummy;
            if (Math.Abs(X - x) > 4f && !Dead) {
                DummyMoving = true;
                StartWalk(x, walkBackwards);
                while (Math.Abs(x - X) > 4f && Scene != null && (keepWalkingIntoWalls || !CollideCheck<Solid>(Position + Vector2.UnitX * Math.Sign(x - X)))) {
                    Speed.X = Calc.Approach(Speed.X, Math.Sign(x - X) * WalkSpeed * speedMultiplier, RunAccel * Engine.DeltaTime);
                    yield return null;
                }
                EndWalk();
            }
        }

        public IEnumerator DummyWalkToExact(int x, bool walkBackwards = false, float speedMultiplier = 1f, bool keepWalkingIntoWalls = false) {
            StateMachine.State = StDummy;
            if (X == x)
                yield break;
            DummyMoving = true;
            StartWalk(x, walkBackwards);
            int last = Math.Sign(X - x);
            while (X != x && Scene != null && (keepWalkingIntoWalls || !CollideCheck<Solid>(Position + Vector2.UnitX * Math.Sign(x - X)))) {
                Speed.X = Calc.Approach(Speed.X, Math.Sign(x - X) * WalkSpeed * speedMultiplier, RunAccel * Engine.DeltaTime);
                int now = Math.Sign(X - x);
                if (now != last) {
                    X = x;
                    break;
                }
                last = now;
                yield return null;
            }
            Speed.X = 0f;
            EndWalk();
        }

        public IEnumerator DummyRunTo(float x, bool fastAnim = false) {
            StateMachine.State = StDummy;
            if (Math.Abs(X - x) > 4f) {
                DummyMoving = true;
                if (fastAnim)
                    PlayAnim("runFast");
                Facing = (Facings)Math.Sign(x - X);
                while (Math.Abs(X - x) > 4f && Scene != null && !CollideCheck<Solid>(Position + Vector2.UnitX * Math.Sign(x - X))) {
                    Speed.X = Calc.Approach(Speed.X, Math.Sign(x - X) * MaxRun, RunAccel * Engine.DeltaTime);
                    yield return null;
                }
                EndWalk();
            }
        }

        private void StartWalk(float x, bool walkBackwards) {
            if (walkBackwards) {
                if (Sprite != null)
                    Sprite.Rate = -1f;
                Facing = (Facings)Math.Sign(X - x);
            } else
                Facing = (Facings)Math.Sign(x - X);
        }

        private void EndWalk() {
            if (Sprite != null)
                Sprite.Rate = 1f;
            PlayAnim("idle");
            DummyMoving = false;
        }

        // Death

        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) {
            // Both flags are ignored here. In Celeste, the invincibility assist prevents the death
            // unless evenIfInvincible is set, and registerDeathInStats decides whether the death
            // is counted. Here every call on a living player in a scene kills it.
            if (Dead || Scene == null)
                return null;
            Dead = true;
            Collidable = false;
            Speed = Vector2.Zero;
            StateMachine.Locked = true;
            Trace.Log("death");
            Audio.Play("event:/char/madeline/death", Position);
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            Scene.Add(body);
            Scene.Remove(this);
            return body;
        }
    }

    // What is left after a death: waits a moment, then the level builds the room again with a new player at the respawn point.
    public class PlayerDeadBody : Entity {
        public const float RespawnDelay = 1f;
        public Action DeathAction;
        private readonly Player player;
        private float timer;
        private bool done;

        /// <summary>
        /// The direction is ignored here. Celeste uses it to knock the body back before it bursts.
        /// </summary>
        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position) {
            this.player = player;
            Tag = Tags.Persistent;
        }

        public override void Update() {
            base.Update();
            if (done)
                return;
            timer += Engine.DeltaTime;
            // Celeste plays a death animation and a screen wipe before running DeathAction or
            // reloading. Here a fixed one-second wait takes the place of both.
            if (timer < RespawnDelay)
                return;
            done = true;
            Level level = Scene as Level;
            if (DeathAction != null) {
                DeathAction();
                RemoveSelf();
                return;
            }
            if (level == null)
                return;
            level.OnEndOfFrame += () => {
                RemoveSelf();
                if (level.Completed)
                    return;
                level.Reload();
                Vector2 at = level.Session.RespawnPoint ?? player.Position;
                Trace.Log("respawn (" + (int)at.X + "," + (int)at.Y + ")");
            };
        }
    }
}
