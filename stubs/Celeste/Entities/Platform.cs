// Stand-in for Celeste's Platform, Solid, StaticMover, CollisionData and DashCollisionResults: moving blocks carry riders and static movers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public enum DashCollisionResults { NormalCollision, Rebound, Ignore, NormalOverride }

    public struct CollisionData {
        public Vector2 Direction;
        public Platform Hit;
        public Solid Pusher;
    }

    public delegate void Collision(CollisionData data);

    public abstract class Platform : Entity {
        public Vector2 LiftSpeed;
        public bool AllowStaticMovers = true;
        public int SurfaceSoundIndex = 8;
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;
        public Vector2 ExactPosition => Position + movementCounter;
        protected List<StaticMover> staticMovers = new List<StaticMover>();
        protected Vector2 movementCounter;
        private Vector2 shakeAmount;
        private bool shaking;
        private float shakeTimer;

        /// <summary>
        /// The safe argument is dropped in this stub; Celeste's Platform keeps it in its Safe
        /// field.
        /// </summary>
        public Platform(Vector2 position, bool safe) : base(position) { }

        public override void Update() {
            base.Update();
            LiftSpeed = Vector2.Zero;
            if (shaking) {
                ShakeUpdate();
                if (shakeTimer > 0f) {
                    shakeTimer -= Engine.DeltaTime;
                    if (shakeTimer <= 0f)
                        StopShaking();
                }
            }
        }

        public override void Removed(Scene scene) {
            foreach (StaticMover sm in staticMovers)
                sm.Platform = null;
            staticMovers.Clear();
            base.Removed(scene);
        }

        public void StartShaking(float time = 0f) {
            shaking = true;
            shakeTimer = time;
        }

        public void StopShaking() {
            shaking = false;
            if (shakeAmount != Vector2.Zero) {
                OnShake(-shakeAmount);
                shakeAmount = Vector2.Zero;
            }
        }

        public void ShakeUpdate() {
            if (shaking && Scene != null && Scene.OnInterval(0.04f)) {
                Vector2 last = shakeAmount;
                shakeAmount = Calc.ShakeVector(Calc.Random);
                OnShake(shakeAmount - last);
            }
        }

        public virtual void OnShake(Vector2 amount) {
            foreach (StaticMover sm in staticMovers)
                sm.Shake(amount);
        }

        public virtual void OnStaticMoverTrigger(StaticMover sm) { }

        public void AddStaticMover(StaticMover sm) {
            if (!staticMovers.Contains(sm)) {
                staticMovers.Add(sm);
                sm.Platform = this;
                sm.OnAttach?.Invoke(this);
            }
        }

        public void MoveStaticMovers(Vector2 amount) {
            foreach (StaticMover sm in staticMovers)
                sm.Move(amount);
        }

        public abstract void MoveHExact(int move);
        public abstract void MoveVExact(int move);

        public void MoveH(float moveH) {
            LiftSpeed.X = Engine.DeltaTime == 0f ? 0f : moveH / Engine.DeltaTime;
            movementCounter.X += moveH;
            int move = (int)Math.Round(movementCounter.X);
            if (move != 0) {
                movementCounter.X -= move;
                MoveHExact(move);
            }
        }

        public void MoveV(float moveV) {
            LiftSpeed.Y = Engine.DeltaTime == 0f ? 0f : moveV / Engine.DeltaTime;
            movementCounter.Y += moveV;
            int move = (int)Math.Round(movementCounter.Y);
            if (move != 0) {
                movementCounter.Y -= move;
                MoveVExact(move);
            }
        }

        public void MoveToX(float x) => MoveH(x - ExactPosition.X);
        public void MoveToY(float y) => MoveV(y - ExactPosition.Y);
        public void MoveTowardsX(float x, float amount) => MoveToX(Calc.Approach(ExactPosition.X, x, amount));
        public void MoveTowardsY(float y, float amount) => MoveToY(Calc.Approach(ExactPosition.Y, y, amount));

        // Naive moves change the position and carry static movers, but push and carry no actors.
        public void MoveHNaive(float moveH) {
            LiftSpeed.X = Engine.DeltaTime == 0f ? 0f : moveH / Engine.DeltaTime;
            movementCounter.X += moveH;
            int move = (int)Math.Round(movementCounter.X);
            if (move != 0) {
                movementCounter.X -= move;
                X += move;
                MoveStaticMovers(Vector2.UnitX * move);
            }
        }

        public void MoveVNaive(float moveV) {
            LiftSpeed.Y = Engine.DeltaTime == 0f ? 0f : moveV / Engine.DeltaTime;
            movementCounter.Y += moveV;
            int move = (int)Math.Round(movementCounter.Y);
            if (move != 0) {
                movementCounter.Y -= move;
                Y += move;
                MoveStaticMovers(Vector2.UnitY * move);
            }
        }

        public void MoveToNaive(Vector2 position) {
            MoveHNaive(position.X - ExactPosition.X);
            MoveVNaive(position.Y - ExactPosition.Y);
        }
    }

    [Tracked(true)]
    public class Solid : Platform {
        private readonly List<Actor> riders = new List<Actor>();

        /// <summary>
        /// Solid here has no Speed field and no Update of its own; Celeste's Solid moves itself by
        /// its Speed each frame through MoveH and MoveV.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe) {
            Collider = new Hitbox(width, height);
        }

        public override void Awake(Scene scene) {
            base.Awake(scene);
            if (!AllowStaticMovers)
                return;
            foreach (Component c in scene.Tracker.GetComponents<StaticMover>()) {
                StaticMover sm = (StaticMover)c;
                if (sm.Platform == null && sm.IsRiding(this))
                    AddStaticMover(sm);
            }
        }

        public Player GetPlayerRider() {
            foreach (Entity e in Scene.Tracker.GetEntities<Player>())
                if (((Player)e).IsRiding(this))
                    return (Player)e;
            return null;
        }

        public bool HasPlayerRider() => GetPlayerRider() != null;

        private void GetRiders() {
            riders.Clear();
            foreach (Entity e in Scene.Tracker.GetEntities<Actor>())
                if (((Actor)e).IsRiding(this))
                    riders.Add((Actor)e);
        }

        public override void MoveHExact(int move) {
            if (Scene == null) {
                X += move;
                return;
            }
            GetRiders();
            X += move;
            MoveStaticMovers(Vector2.UnitX * move);
            if (Collidable)
                PushActors(Vector2.UnitX * move);
            riders.Clear();
        }

        public override void MoveVExact(int move) {
            if (Scene == null) {
                Y += move;
                return;
            }
            GetRiders();
            Y += move;
            MoveStaticMovers(Vector2.UnitY * move);
            if (Collidable)
                PushActors(Vector2.UnitY * move);
            riders.Clear();
        }

        // Actors now overlapping are pushed out in the move direction; riders are carried along.
        private void PushActors(Vector2 move) {
            foreach (Entity e in new List<Entity>(Scene.Tracker.GetEntities<Actor>())) {
                Actor actor = (Actor)e;
                if (!actor.AllowPushing)
                    continue;
                bool collidable = actor.Collidable;
                actor.Collidable = true;
                if (!actor.TreatNaive && CollideCheck(actor, Position)) {
                    Collidable = false;
                    if (move.X != 0f)
                        actor.MoveHExact((int)(move.X > 0 ? Right - actor.Left : Left - actor.Right), actor.SquishCallback, this);
                    else
                        actor.MoveVExact((int)(move.Y > 0 ? Bottom - actor.Top : Top - actor.Bottom), actor.SquishCallback, this);
                    actor.LiftSpeed = LiftSpeed;
                    Collidable = true;
                } else if (riders.Contains(actor)) {
                    Collidable = false;
                    if (actor.TreatNaive)
                        actor.NaiveMove(move);
                    else if (move.X != 0f)
                        actor.MoveHExact((int)move.X);
                    else
                        actor.MoveVExact((int)move.Y);
                    actor.LiftSpeed = LiftSpeed;
                    Collidable = true;
                }
                actor.Collidable = collidable;
            }
        }
    }

    // Attaches its entity to a platform it touches when the platform wakes up.
    [Tracked]
    public class StaticMover : Component {
        public Func<Solid, bool> SolidChecker;
        public Action<Vector2> OnMove;
        public Action<Vector2> OnShake;
        public Action<Platform> OnAttach;
        public Platform Platform;

        public StaticMover() : base(false, false) { }

        public bool IsRiding(Solid solid) {
            if (SolidChecker != null)
                return SolidChecker(solid);
            return Touches(solid);
        }

        private bool Touches(Entity platform) {
            Entity e = Entity;
            return e.Collider != null && (e.CollideCheck(platform) || e.CollideCheck(platform, e.Position + Vector2.UnitY)
                || e.CollideCheck(platform, e.Position - Vector2.UnitY) || e.CollideCheck(platform, e.Position + Vector2.UnitX)
                || e.CollideCheck(platform, e.Position - Vector2.UnitX));
        }

        public void Shake(Vector2 amount) => OnShake?.Invoke(amount);

        public void Move(Vector2 amount) {
            if (OnMove != null)
                OnMove(amount);
            else
                Entity.Position += amount;
        }

        public override void Removed(Entity entity) {
            Platform = null;
            base.Removed(entity);
        }
    }
}
