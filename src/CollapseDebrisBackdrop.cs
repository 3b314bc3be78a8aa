/*
 * Runs a parallax backdrop of small debris particles that are thrown up from just below the bottom
 * of the view and fall back under gravity. Update turns Rate and Intensity into a per-frame spawn
 * count, then ages, moves and spins every particle. Render fades each particle and draws it
 * relative to the scrolled camera. Intensity starts at 0, so nothing spawns until another caller
 * raises it.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CollapseDebrisBackdrop : Backdrop
    {
        /// <summary>
        /// Downward acceleration in pixels per second squared, added to each particle's vertical
        /// speed.
        /// </summary>
        private const float Gravity = 120f;
        /// <summary>
        /// Cap on live particles; spawns requested while at the cap are dropped, not queued.
        /// </summary>
        private const int MaxParticles = 300;

        public float Rate;
        public float Intensity;
        private readonly Parallax source;
        private float spawnCounter;

        private static readonly Color[] Colors = { Calc.HexToColor("574763"), Calc.HexToColor("2d2d45") };

        private class Particle
        {
            public Vector2 Position;
            public Vector2 Speed;
            public float Rotation;
            public float RotationSpeed;
            public float Size;
            public float Life;
            public float MaxLife;
            public Color Color;
        }

        private readonly List<Particle> particles = new List<Particle>();

        public CollapseDebrisBackdrop(Parallax source, float rate)
        {
            this.source = source;
            Rate        = rate;
            // Uses the source layer's scroll factor, so the debris moves with that parallax layer.
            Scroll      = source.Scroll;
        }

        public override void Update(Scene scene)
        {
            base.Update(scene);

            // Accumulates fractional spawns at Rate * Intensity * 2 per second. For example, Rate
            // 10 and Intensity 0.5 give 10 per second: about 0.167 per frame at 60 fps, so one
            // spawn every six frames.
            spawnCounter += Rate * Intensity * 2f * Engine.DeltaTime;
            while (spawnCounter >= 1f)
            {
                // Decremented even when the cap blocks the spawn, so a backlog cannot build up and
                // burst out once particles die.
                spawnCounter--;
                if (particles.Count < MaxParticles)
                    SpawnImpact(((Level)scene).Camera.Position);
            }

            // Walks backwards so that RemoveAt does not skip the next particle.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                Particle p = particles[i];
                p.Life -= Engine.DeltaTime;
                // Expired particles are removed before they move, so they never advance on their
                // last frame.
                if (p.Life <= 0f) { particles.RemoveAt(i); continue; }
                p.Speed.Y  += Gravity * Engine.DeltaTime;
                p.Position += p.Speed * Engine.DeltaTime;
                p.Rotation += p.RotationSpeed * Engine.DeltaTime;
            }
        }

        private void SpawnImpact(Vector2 camera)
        {
            // The spawn point is in scroll-scaled space, matching the camera * Scroll subtraction
            // in Render. It lands anywhere from 8 px left to 8 px right of a 320 px wide view, and
            // 185 to 195 px down, which is just below the visible area used in Render.
            var position = new Vector2(
                camera.X * Scroll.X + Calc.Random.Range(-8f, 328f),
                camera.Y * Scroll.Y + Calc.Random.Range(185f, 195f)
            );
            // Negative Y means upward, so each chunk is thrown up at 70 to 140 px/s with up to 20
            // px/s of sideways drift before gravity pulls it back.
            var speed = new Vector2(Calc.Random.Range(-20f, 20f), Calc.Random.Range(-140f, -70f));
            AddParticle(position, speed, Calc.Random.Range(1.5f, 3f));
        }

        private void AddParticle(Vector2 position, Vector2 speed, float life)
        {
            particles.Add(new Particle
            {
                Position      = position,
                Speed         = speed,
                Rotation      = Calc.Random.NextFloat() * (float)(Math.PI * 2),
                RotationSpeed = Calc.Random.Range(-4f, 4f),
                Size          = Calc.Random.Choose(1f, 1f, 2f, 2f, 3f),
                Life          = life,
                MaxLife       = life,
                Color         = Calc.Random.Choose(Colors[0], Colors[1]),
            });
        }

        public override void Render(Scene scene)
        {
            if (particles.Count == 0) return;
            var camera = Calc.Floor(((Level)scene).Camera.Position);
            foreach (Particle p in particles)
            {
                var pos = p.Position - camera * Scroll;
                // Skips particles outside the view plus an 8 px margin.
                if (pos.X < -8f || pos.X > 328f || pos.Y < -8f || pos.Y > 188f) continue;
                // Full opacity until the final 40% of life, then a linear fade. For example, with
                // MaxLife 2 the fade starts at Life 0.8, and Life 0.4 gives alpha 0.5.
                float alpha = Math.Min(1f, p.Life / (p.MaxLife * 0.4f)) * FadeAlphaMultiplier;
                Draw.Pixel.DrawCentered(pos, p.Color * alpha, p.Size, p.Rotation);
            }
        }
    }
}
