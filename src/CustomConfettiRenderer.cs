using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    /// <summary>
    /// One throw of confetti in the given colours at a point; the entity removes itself once every
    /// piece has faded or left the room.
    /// </summary>
    public class CustomConfettiRenderer : Entity
    {
        private const int RainCount = 12;
        private const int BurstCount = 40;
        private const float Drag = 2f;

        private class Piece
        {
            public Vector2 Position;
            public Vector2 Speed;
            public float Rotation;
            public float RotationSpeed;
            public float SwayPhase;
            public float Size;
            public float Life;
            public float MaxLife;
            public Color Color;
        }

        private readonly List<Piece> pieces = new List<Piece>();
        private readonly bool rain;

        /// <summary>
        /// With <paramref name="rain"/> the pieces are let go above the stage, spread out and flutter
        /// down onto it (the drum-roll bursts 160 px over Edwin); without it they are shot up and
        /// out from the point like a party popper and then drift back down (the burst at Edwin).
        /// </summary>
        public CustomConfettiRenderer(Vector2 position, List<Color> colors, bool rain)
            : base(position)
        {
            this.rain = rain;
            Depth = -12000;
            int count = rain ? RainCount : BurstCount;
            for (int i = 0; i < count; i++)
            {
                Piece p = new Piece
                {
                    Rotation = Calc.Random.NextAngle(),
                    RotationSpeed = Calc.Random.Range(-8f, 8f),
                    SwayPhase = Calc.Random.NextAngle(),
                    Size = Calc.Random.Choose(1f, 2f, 2f, 3f),
                    Color = colors[Calc.Random.Next(colors.Count)]
                };
                if (rain)
                {
                    // Spread along a line so the ten bursts read as a shower rather than a point;
                    // at about 40 px/s the 160 px fall takes roughly four seconds.
                    p.Position = new Vector2(Calc.Random.Range(-64f, 64f), Calc.Random.Range(-8f, 8f));
                    p.Speed = new Vector2(Calc.Random.Range(-20f, 20f), Calc.Random.Range(0f, 20f));
                    p.Life = Calc.Random.Range(4.5f, 6f);
                }
                else
                {
                    // Anywhere within 60 degrees of straight up.
                    float angle = -(float)Math.PI / 2f + Calc.Random.Range(-1.05f, 1.05f);
                    p.Position = Vector2.Zero;
                    p.Speed = Calc.AngleToVector(angle, Calc.Random.Range(120f, 240f));
                    p.Life = Calc.Random.Range(2.5f, 3.5f);
                }
                p.MaxLife = p.Life;
                pieces.Add(p);
            }
        }

        public override void Update()
        {
            base.Update();
            Level level = SceneAs<Level>();
            // A shower falls gently from the start; a burst first flies fast against gravity and
            // drag, then settles into the same slow flutter.
            float gravity = rain ? 60f : 240f;
            float maxFall = rain ? 40f : 50f;

            // Iterates backwards so RemoveAt does not skip the next piece.
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                Piece p = pieces[i];
                p.Life -= Engine.DeltaTime;
                if (p.Life <= 0f || (level != null && Y + p.Position.Y > level.Bounds.Bottom + 8))
                {
                    pieces.RemoveAt(i);
                    continue;
                }
                p.Speed.X = Calc.Approach(p.Speed.X, 0f, Math.Abs(p.Speed.X) * Drag * Engine.DeltaTime);
                if (p.Speed.Y < 0f)
                {
                    p.Speed.Y = Calc.Approach(p.Speed.Y, 0f, -p.Speed.Y * Drag * Engine.DeltaTime);
                }
                p.Speed.Y = Calc.Approach(p.Speed.Y, maxFall, gravity * Engine.DeltaTime);
                p.SwayPhase += 4f * Engine.DeltaTime;
                p.Position += (p.Speed + Vector2.UnitX * (float)Math.Sin(p.SwayPhase) * 12f) * Engine.DeltaTime;
                p.Rotation += p.RotationSpeed * Engine.DeltaTime;
            }

            if (pieces.Count == 0)
            {
                RemoveSelf();
            }
        }

        public override void Render()
        {
            foreach (Piece p in pieces)
            {
                // Full colour until the last 30% of life, then a linear fade.
                float alpha = Math.Min(1f, p.Life / (p.MaxLife * 0.3f));
                Draw.Pixel.DrawCentered(Position + p.Position, p.Color * alpha, p.Size, p.Rotation);
            }
        }
    }
}
