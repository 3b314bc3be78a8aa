/*
 * Wraps one hitbox in a collider list that never reports a hit against the platform its static
 * mover is attached to, while any other hitbox gets the usual list collision check.
 */
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class SolidStaticMoverHitbox : ColliderList
    {
        private StaticMover staticMover;

        public SolidStaticMoverHitbox(float width, float height, float x = 0f, float y = 0f, StaticMover staticMover = null)
            : base(new Hitbox(width, height, x, y))
        {
            this.staticMover = staticMover;
        }

        public SolidStaticMoverHitbox(Hitbox hitbox, StaticMover staticMover = null)
            : base(hitbox)
        {
            this.staticMover = staticMover;
        }

        public override bool Collide(Hitbox hitbox)
        {
            // Entities are compared by reference, and with no mover the left side is null.
            if (staticMover?.Platform == hitbox.Entity)
            {
                return false;
            }
            return base.Collide(hitbox);
        }
    }
}
