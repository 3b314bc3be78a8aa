// Stand-in for another mod's switchable solid: a block with a public Switch(Vector2) that DreamBounceManager and the lightbulb blast find by reflection.
using System;
using Microsoft.Xna.Framework;

namespace Celeste {
    public class SwitchBlock : Solid {
        public int Switches;
        public Vector2 LastDirection;

        public SwitchBlock(Vector2 position, float width, float height) : base(position, width, height, false) { }

        public SwitchBlock(EntityData data, Vector2 offset) : this(data.Position + offset, data.Width, data.Height) { }

        public void Switch(Vector2 direction) {
            Switches++;
            LastDirection = direction;
            Trace.Log("switch SwitchBlock (" + Math.Round(direction.X, 2) + "," + Math.Round(direction.Y, 2) + ")");
        }
    }
}
