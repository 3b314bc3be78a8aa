/*
 * Invisible entity whose hitbox takes the placed rectangle's width and height, with its top-left
 * corner at the placed position. It draws nothing and adds no per-frame behavior.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/InvisibleMoveBlockBarrier")]
    [Tracked(true)]
    class InvisibleMoveBlockBarrier : Entity
    {
        private int width;
        private int height;

        public InvisibleMoveBlockBarrier(EntityData data, Vector2 offset)
        : base(data.Position + offset)
        {
            width = data.Width;
            height = data.Height;
            Collider = new Hitbox(width, height);
        }
    }
}
