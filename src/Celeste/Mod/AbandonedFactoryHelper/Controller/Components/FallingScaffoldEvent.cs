using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller.Components
{
    /// <summary>
    /// A scaffold shown still until Activate; it then tips over on its foot to one side and,
    /// once leaning far enough, falls out of the room still turning.
    /// </summary>
    public class FallingScaffoldEvent : FallingPiece
    {
        /// <summary>
        /// Lean in radians (about 35 degrees) at which the scaffold leaves its foot.
        /// </summary>
        private const float TipAngle = 0.6f;
        private const float TipAcceleration = 3f;
        private const float SlideSpeed = 40f;

        private bool tipping;
        private int direction;
        private float tipSpeed;

        public FallingScaffoldEvent(Vector2 position, MTexture texture, bool isForeground)
            : base(position, texture, isForeground)
        {
            // Pivot on the bottom centre while still drawn centred on the position.
            Image.JustifyOrigin(0.5f, 1f);
            Image.Position = new Vector2(0f, Image.Height / 2f);
        }

        /// <param name="fallRight">True tips it over to the right, false to the left.</param>
        public void Activate(bool fallRight)
        {
            if (tipping || Falling)
            {
                return;
            }
            tipping = true;
            direction = fallRight ? 1 : -1;
        }

        public override void Update()
        {
            base.Update();
            if (!tipping)
            {
                return;
            }
            // Leans slowly at first and faster as it goes over, like a tall thing toppling.
            tipSpeed += TipAcceleration * Engine.DeltaTime;
            Image.Rotation += direction * tipSpeed * Engine.DeltaTime;
            if (Math.Abs(Image.Rotation) >= TipAngle)
            {
                tipping = false;
                Fall(new Vector2(direction * SlideSpeed, 0f), direction * tipSpeed);
            }
        }
    }
}
