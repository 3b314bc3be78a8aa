/*
 * Simulates a pooled piece of debris that falls under gravity, slows with friction and drag,
 * bounces off solids, spins faster the faster it moves, then fades out and removes itself once it
 * has rested on the ground. Instances are reused, so Init must be called before each use to reset
 * position, velocity, sprite and fade state. The collision handlers are built once in the
 * constructor and passed to every move.
 */
namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    using Microsoft.Xna.Framework;
    using Monocle;
    using System;

    [Pooled]
    public class TankDebris : Actor {
        public Image Sprite;
        private Vector2 speed;
        private float spin;
        private float alpha;
        private float restTimer;
        private bool firstHit;
        private readonly Collision onCollideH;
        private readonly Collision onCollideV;

        public TankDebris()
          : base(Vector2.Zero) {
            this.Tag = Tags.TransitionUpdate;
            this.Collider = new Hitbox(4f, 4f, -2f, -2f);
            this.Add(this.Sprite = new Image(null));
            onCollideH = new Collision((CollisionData b) => {
                // A wall hit reverses horizontal speed and keeps 40% of it, e.g. 100 becomes -40.
                speed.X = -speed.X * 0.4f;
            });
            onCollideV = new Collision((CollisionData b) => {
                if (firstHit || Math.Abs(speed.Y) > 60f) {
                    firstHit = false;
                }
                // Slow downward landings (under 50) stop dead, so debris settles instead of
                // jittering; anything else bounces back at 30%, e.g. 200 down becomes 60 up.
                if (speed.Y > 0f && speed.Y < 50f) {
                    speed.Y = 0f;
                }
                else {
                    speed.Y = -speed.Y * 0.3f;
                }
            });
        }

        protected override void OnSquish(CollisionData data) {

        }

        public TankDebris Init(Vector2 position, Vector2 initialVelocity, MTexture texture, int depth, bool persistent = false) {
            this.Tag = persistent ? Tags.Persistent | Tags.TransitionUpdate : Tags.TransitionUpdate;
            this.Collidable = true;
            this.Position = position;
            this.speed = initialVelocity;
            this.Depth = depth;
            this.Sprite.Texture = texture;
            this.Sprite.CenterOrigin();
            this.Sprite.Position = Vector2.Zero;
            this.Sprite.Rotation = Calc.Random.NextAngle();
            this.Sprite.Scale = Vector2.One * Calc.Random.Range(0.8f, 1.2f);
            this.Sprite.Color = Color.White;
            this.Sprite.FlipX = Calc.Random.Chance(0.5f);
            this.alpha = 1f;
            this.restTimer = 0f;
            firstHit = true;
            // Spin rate is random between the two bounds, with a random direction.
            this.spin = Calc.Random.Range(3.4906585f, 10.471975f) * Calc.Random.Choose(1, -1);
            return this;
        }

        public override void Update() {
            base.Update();
            if (this.Collidable) {
                this.speed.X = Calc.Approach(this.speed.X, 0f, Engine.DeltaTime * 80f);
                if (!OnGround()) {
                    this.speed.Y += 600f * Engine.DeltaTime;
                }

                // Drag is scaled by frame time: 1% per 60 fps frame, so about 45% of speed is lost
                // per second.
                this.speed *= (float)Math.Pow(0.99f, Engine.DeltaTime * 60f);
                base.MoveH(speed.X * Engine.DeltaTime, onCollideH);
                base.MoveV(speed.Y * Engine.DeltaTime, onCollideV);
            }

            // Spin scales with total speed: none at 30 or below, full at 200 or above, e.g. 115
            // gives half.
            this.Sprite.Rotation += spin * Calc.ClampedMap(Math.Abs(speed.X) + Math.Abs(speed.Y), 30f, 200f, 0f, 1f) * Engine.DeltaTime;
            
            if (OnGround() && Math.Abs(speed.X) < 5f && Math.Abs(speed.Y) < 5f) {
                this.restTimer += Engine.DeltaTime;
                // Debris must stay grounded with both speed components under 5 for over half a
                // second; any movement resets the timer, and fading then takes one second.
                if (this.restTimer > 0.5f) {
                    this.alpha = Calc.Approach(this.alpha, 0f, Engine.DeltaTime);
                    this.Sprite.Color = Color.White * this.alpha;
                    if (this.alpha <= 0f) {
                        this.RemoveSelf();
                        return;
                    }

                }
            }
            else {
                this.restTimer = 0f;
            }

            // Debris that falls 64 pixels below the level's bottom edge is removed without fading.
            if (this.Scene is Level && this.Y > (this.Scene as Level).Bounds.Bottom + 64)
                this.RemoveSelf();
        }
    }
}
