// Stand-in for Celeste's Trigger: a zone from map data whose OnEnter/OnStay/OnLeave the player calls while it overlaps.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    [Tracked(true)]
    public abstract class Trigger : Entity {
        // The code only fades from left to right.
        public enum PositionModes { LeftToRight }

        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) { }

        public virtual void OnStay(Player player) { }

        public virtual void OnLeave(Player player) { }

        protected float GetPositionLerp(Player player, PositionModes mode) =>
            Left == Right ? 1f : MathHelper.Clamp((player.X - Left) / (Right - Left), 0f, 1f);
    }
}
