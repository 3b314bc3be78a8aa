// Stand-in for Celeste's Actor: moves a pixel at a time with remainders and stops at solids, rides platforms, gets squished.
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    [Tracked(true)]
    public class Actor : Entity {
        public Collision SquishCallback;
        public bool TreatNaive;
        public bool AllowPushing = true;
        public float LiftSpeedGraceTime = 0.16f;
        public Vector2 ExactPosition => Position + movementCounter;
        protected Vector2 movementCounter;
        private Vector2 currentLiftSpeed;
        private Vector2 lastLiftSpeed;
        private float liftSpeedTimer;

        public Actor(Vector2 position) : base(position) {
            SquishCallback = OnSquish;
        }

        public Vector2 LiftSpeed {
            get => currentLiftSpeed == Vector2.Zero ? lastLiftSpeed : currentLiftSpeed;
            set {
                currentLiftSpeed = value;
                if (value != Vector2.Zero && LiftSpeedGraceTime > 0f) {
                    lastLiftSpeed = value;
                    liftSpeedTimer = LiftSpeedGraceTime;
                }
            }
        }

        public override void Update() {
            base.Update();
            LiftSpeed = Vector2.Zero;
            if (liftSpeedTimer > 0f) {
                liftSpeedTimer -= Engine.DeltaTime;
                if (liftSpeedTimer <= 0f)
                    lastLiftSpeed = Vector2.Zero;
            }
        }

        protected virtual void OnSquish(CollisionData data) {
            if (!TrySquishWiggle(data))
                RemoveSelf();
        }

        protected bool TrySquishWiggle(CollisionData data, int wiggleX = 3, int wiggleY = 3) {
            bool collidable = data.Pusher != null && data.Pusher.Collidable;
            if (data.Pusher != null)
                data.Pusher.Collidable = true;
            for (int x = 0; x <= wiggleX; x++)
                for (int y = 0; y <= wiggleY; y++) {
                    if (x == 0 && y == 0)
                        continue;
                    for (int sx = 1; sx >= -1; sx -= 2)
                        for (int sy = 1; sy >= -1; sy -= 2) {
                            Vector2 at = Position + new Vector2(x * sx, y * sy);
                            if (!CollideCheck<Solid>(at)) {
                                Position = at;
                                if (data.Pusher != null)
                                    data.Pusher.Collidable = collidable;
                                return true;
                            }
                        }
                }
            if (data.Pusher != null)
                data.Pusher.Collidable = collidable;
            return false;
        }

        public virtual bool IsRiding(Solid solid) => CollideCheck(solid, Position + Vector2.UnitY);

        /// <summary>
        /// In this stub only solids count as ground; Celeste's Actor also stands on a JumpThru
        /// below it.
        /// </summary>
        public bool OnGround(int downCheck = 1) => CollideCheck<Solid>(Position + Vector2.UnitY * downCheck);

        public void NaiveMove(Vector2 amount) {
            movementCounter += amount;
            int x = (int)Math.Round(movementCounter.X), y = (int)Math.Round(movementCounter.Y);
            Position += new Vector2(x, y);
            movementCounter -= new Vector2(x, y);
        }

        public bool MoveH(float moveH, Collision onCollide = null, Solid pusher = null) {
            movementCounter.X += moveH;
            int move = (int)Math.Round(movementCounter.X);
            if (move == 0)
                return false;
            movementCounter.X -= move;
            return MoveHExact(move, onCollide, pusher);
        }

        public bool MoveV(float moveV, Collision onCollide = null, Solid pusher = null) {
            movementCounter.Y += moveV;
            int move = (int)Math.Round(movementCounter.Y);
            if (move == 0)
                return false;
            movementCounter.Y -= move;
            return MoveVExact(move, onCollide, pusher);
        }

        public bool MoveHExact(int moveH, Collision onCollide = null, Solid pusher = null) {
            int sign = Math.Sign(moveH);
            while (moveH != 0) {
                Solid solid = CollideFirst<Solid>(Position + Vector2.UnitX * sign);
                if (solid != null) {
                    movementCounter.X = 0f;
                    onCollide?.Invoke(new CollisionData { Direction = Vector2.UnitX * sign, Hit = solid, Pusher = pusher });
                    return true;
                }
                moveH -= sign;
                X += sign;
            }
            return false;
        }

        public bool MoveVExact(int moveV, Collision onCollide = null, Solid pusher = null) {
            int sign = Math.Sign(moveV);
            while (moveV != 0) {
                // Only solids stop a vertical move here, while Celeste's Actor also lands on a
                // JumpThru top when moving down.
                Solid hit = CollideFirst<Solid>(Position + Vector2.UnitY * sign);
                if (hit != null) {
                    movementCounter.Y = 0f;
                    onCollide?.Invoke(new CollisionData { Direction = Vector2.UnitY * sign, Hit = hit, Pusher = pusher });
                    return true;
                }
                moveV -= sign;
                Y += sign;
            }
            return false;
        }

        public void MoveToX(float toX, Collision onCollide = null) => MoveH(toX - ExactPosition.X, onCollide);
        public void MoveTowardsX(float targetX, float maxAmount, Collision onCollide = null) => MoveToX(Calc.Approach(ExactPosition.X, targetX, maxAmount), onCollide);
    }
}
