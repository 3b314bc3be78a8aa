// Stand-in for Monocle's Camera: its position.
using Microsoft.Xna.Framework;

namespace Monocle {
    public class Camera {
        public Vector2 Position;

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
    }
}
