// Stand-in for Monocle's Camera: position, origin, zoom and angle, with the view edges and the world/screen transforms.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle {
    public class Camera {
        public Viewport Viewport;
        public Vector2 Position;
        public Vector2 Origin;
        public float Zoom = 1f;
        public float Angle;

        public Camera() : this(Engine.Width, Engine.Height) { }

        public Camera(int width, int height) {
            Viewport = new Viewport(0, 0, width, height);
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }

        public Matrix Matrix =>
            Matrix.CreateTranslation(new Vector3(-new Vector2((float)Math.Floor(Position.X), (float)Math.Floor(Position.Y)), 0f)) *
            Matrix.CreateRotationZ(Angle) *
            Matrix.CreateScale(new Vector3(Zoom, Zoom, 1f)) *
            Matrix.CreateTranslation(new Vector3(new Vector2((float)Math.Floor(Origin.X), (float)Math.Floor(Origin.Y)), 0f));

        public Matrix Inverse => Matrix.Invert(Matrix);

        public Vector2 ScreenToCamera(Vector2 position) => Vector2.Transform(position, Inverse);
        public Vector2 CameraToScreen(Vector2 position) => Vector2.Transform(position, Matrix);

        public float Left { get => ScreenToCamera(Vector2.Zero).X; set => X = value + Origin.X / Zoom; }
        public float Top { get => ScreenToCamera(Vector2.Zero).Y; set => Y = value + Origin.Y / Zoom; }
        public float Right => ScreenToCamera(new Vector2(Viewport.Width, 0f)).X;
        public float Bottom => ScreenToCamera(new Vector2(0f, Viewport.Height)).Y;

        public void CenterOrigin() => Origin = new Vector2(Viewport.Width / 2f, Viewport.Height / 2f);

        public void Approach(Vector2 position, float ease) => Position += (position - Position) * ease;

        public void Approach(Vector2 position, float ease, float maxDistance) {
            Vector2 move = (position - Position) * ease;
            if (move.Length() > maxDistance)
                move = Vector2.Normalize(move) * maxDistance;
            Position += move;
        }
    }
}
