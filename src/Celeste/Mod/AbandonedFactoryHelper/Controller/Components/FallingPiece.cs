using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller.Components
{
    /// <summary>
    /// Shared motion of the visual-event pieces: an image that stays still until told to fall,
    /// then flies with its velocity under gravity, spinning, and removes itself once it has left
    /// the room.
    /// </summary>
    public abstract class FallingPiece : Entity
    {
        private const float Gravity = 450f;
        private const float MaxFallSpeed = 320f;
        private const int ForegroundDepth = -10001;
        private const int BackgroundDepth = 9000;

        protected Image Image;
        private Vector2 speed;
        private float angularVelocity;
        private float delay;

        /// <summary>
        /// True once Fall has been called, including while the start delay runs.
        /// </summary>
        protected bool Falling { get; private set; }

        /// <summary>
        /// A still piece centred on <paramref name="position"/>, in front of the tiles when
        /// <paramref name="isForeground"/> and behind them otherwise.
        /// </summary>
        protected FallingPiece(Vector2 position, MTexture texture, bool isForeground)
            : base(position)
        {
            Depth = isForeground ? ForegroundDepth : BackgroundDepth;
            Add(Image = new Image(texture));
            Image.CenterOrigin();
        }

        /// <summary>
        /// A piece of a burst: hidden for <paramref name="delay"/> seconds, then thrown.
        /// </summary>
        protected FallingPiece(Vector2 position, MTexture texture, Vector2 initialVelocity, float angularVelocity, float delay, bool isForeground)
            : this(position, texture, isForeground)
        {
            Visible = false;
            Image.Rotation = Calc.Random.NextAngle();
            Fall(initialVelocity, angularVelocity, delay);
        }

        protected void Fall(Vector2 velocity, float angularVelocity, float delay = 0f)
        {
            speed = velocity;
            this.angularVelocity = angularVelocity;
            this.delay = delay;
            Falling = true;
        }

        public override void Update()
        {
            base.Update();
            if (!Falling)
            {
                return;
            }
            if (delay > 0f)
            {
                delay -= Engine.DeltaTime;
                if (delay > 0f)
                {
                    return;
                }
            }
            Visible = true;

            speed.Y = Calc.Approach(speed.Y, MaxFallSpeed, Gravity * Engine.DeltaTime);
            Position += speed * Engine.DeltaTime;
            Image.Rotation += angularVelocity * Engine.DeltaTime;

            // Gone once the whole image is past the room's bottom or sides; the image's larger
            // side bounds it at any rotation.
            Level level = SceneAs<Level>();
            float margin = System.Math.Max(Image.Width, Image.Height);
            if (level != null && (Y > level.Bounds.Bottom + margin || X < level.Bounds.Left - margin || X > level.Bounds.Right + margin))
            {
                RemoveSelf();
            }
        }
    }
}
