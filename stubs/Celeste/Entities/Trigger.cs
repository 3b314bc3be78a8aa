// Stand-in for Celeste's Trigger: a zone from map data whose OnEnter/OnStay/OnLeave the player calls while it overlaps.
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    [Tracked(true)]
    public abstract class Trigger : Entity {
        public enum PositionModes { NoEffect, HorizontalCenter, VerticalCenter, TopToBottom, BottomToTop, LeftToRight, RightToLeft }

        public bool Triggered;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Collider = new Hitbox(data.Width, data.Height);
            Visible = false;
        }

        public virtual void OnEnter(Player player) { }

        public virtual void OnStay(Player player) { }

        public virtual void OnLeave(Player player) { }

        protected float GetPositionLerp(Player player, PositionModes mode) {
            switch (mode) {
                case PositionModes.LeftToRight: return Lerp(player.X, Left, Right);
                case PositionModes.RightToLeft: return Lerp(player.X, Right, Left);
                case PositionModes.TopToBottom: return Lerp(player.Y, Top, Bottom);
                case PositionModes.BottomToTop: return Lerp(player.Y, Bottom, Top);
                case PositionModes.HorizontalCenter: return Math.Min(Lerp(player.X, Left, CenterX), Lerp(player.X, Right, CenterX));
                case PositionModes.VerticalCenter: return Math.Min(Lerp(player.Y, Top, CenterY), Lerp(player.Y, Bottom, CenterY));
                default: return 1f;
            }
        }

        private static float Lerp(float value, float from, float to) =>
            from == to ? 1f : MathHelper.Clamp((value - from) / (to - from), 0f, 1f);
    }
}
