/*
 * Draws a full-screen lit overlay with drifting dust particles over the level, as a Renderer
 * rather than an entity. Update moves 50 particles along Direction with a sine bob, respawns those
 * that leave the screen, and randomly varies a soft flicker. Render multiplies the overlay and
 * particle colours by Alpha, overlayAlpha and both flicker values, using additive blending. Alpha
 * can be driven by a ScreenWipe, and Flicker is a coroutine a caller runs for a short hard dip;
 * with the default overlayAlpha of 0, nothing shows until that field is raised.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Cutscenes
{
    public class Spotlight : Renderer
    {
        private struct Particle
        {
            public float Scale;

            public float Speed;

            public float Sin;

            public Vector2 Position;

            public float Rotation;

            public Color Color;

            public void Reset(Vector2 direction)
            {
                float size = Calc.Random.NextFloat();
                // Raising to the fourth power makes most particles small: a draw of 0.5 gives size
                // 0.0625 and a scale of about 0.097, and only draws near 1 approach the 0.8
                // maximum.
                size *= size * size * size;
                Scale = Calc.Map(size, 0f, 1f, 0.05f, 0.8f);
                // Bigger particles move faster, from 25 up to nearly 800 pixels per second.
                Speed = Scale * Calc.Random.Range(500, 1000);
                // Particles respawn 128 pixels outside the edge they drift away from; with a zero
                // Direction none of the branches runs, and the position is left unchanged.
                if (direction.X < 0f)
                {
                    Position = new Vector2(Engine.Width + 128, Calc.Random.NextFloat(Engine.Height));
                }
                else if (direction.X > 0f)
                {
                    Position = new Vector2(-128f, Calc.Random.NextFloat(Engine.Height));
                }
                else if (direction.Y > 0f)
                {
                    Position = new Vector2(Calc.Random.NextFloat(Engine.Width), -128f);
                }
                else if (direction.Y < 0f)
                {
                    Position = new Vector2(Calc.Random.NextFloat(Engine.Width), Engine.Height + 128);
                }

                // Random phase for the vertical bob and a random resting rotation.
                Sin = Calc.Random.NextFloat((float)Math.PI * 2f);
                Rotation = Calc.Random.NextFloat((float)Math.PI * 2f);
                // Larger size means more transparent, so big particles are faint: size 1 gives a
                // colour 80% of the way to transparent.
                Color = Color.Lerp(Calc.HexToColor("403b35"), Color.Transparent, size * 0.8f);
            }
        }

        public float Alpha;

        public float ParticleAlpha;

        public Vector2 Direction;

        /// <summary>
        /// When set, Update copies the wipe's Percent into Alpha every frame, overriding any value
        /// assigned directly.
        /// </summary>
        public ScreenWipe AttachAlphaTo;

        private Particle[] particles;

        private MTexture overlay;

        private MTexture snow;

        /// <summary>
        /// Seconds until the next random flickerAlpha value.
        /// </summary>
        private float timer = 1f;

        public float flickerAlpha = 1f;

        public float overlayAlpha;

        /// <summary>
        /// Set by Flicker; 1 leaves the light undimmed.
        /// </summary>
        public float hardFlickerAlpha = 1f;

        public Spotlight(float overlayAlpha = 0f) {
            // Initialize loads the overlay texture into the field; the local below looks up the
            // same texture again for the corner check.
            Initialize(overlayAlpha);

            MTexture overlay = GFX.Gui["spotlight/factory/spotlight"];

            // Replace transparent or black corner pixels with opaque colors.
            if (overlay.Texture.Metadata == null) {
                Texture2D tex = overlay.Texture.Texture_Safe;
                // Only a texture without metadata whose clip covers the whole image is edited, so
                // the corner indices below are the image's own corners.
                if (
                    overlay.ClipRect.X == 0 && overlay.ClipRect.Y == 0 &&
                    overlay.ClipRect.Width == tex.Width && overlay.ClipRect.Height == tex.Height
                ) {
                    Color[] data = new Color[tex.Width * tex.Height];
                    tex.GetData(data);

                    bool dirty = false;
                    Color c;
                    // Corners in order: index 0 is top-left, Width - 1 top-right, Width * (Height
                    // - 1) bottom-left, and the last element bottom-right.
                    if (((c = data[0]).A == 0) || (c.R == 0 && c.G == 0 && c.B == 0)) {
                        data[0] = new Color(65, 116, 225, 255);
                        dirty = true;
                    }
                    if (((c = data[tex.Width - 1]).A == 0) || (c.R == 0 && c.G == 0 && c.B == 0)) {
                        data[tex.Width - 1] = new Color(67, 117, 223, 255);
                        dirty = true;
                    }
                    if (((c = data[tex.Width * (tex.Height - 1)]).A == 0) || (c.R == 0 && c.G == 0 && c.B == 0)) {
                        data[tex.Width * (tex.Height - 1)] = new Color(66, 118, 225, 255);
                        dirty = true;
                    }
                    if (((c = data[tex.Width * tex.Height - 1]).A == 0) || (c.R == 0 && c.G == 0 && c.B == 0)) {
                        data[tex.Width * tex.Height - 1] = new Color(64, 116, 223, 255);
                        dirty = true;
                    }

                    // The pixel data is written back only if at least one corner changed.
                    if (dirty) {
                        tex.SetData(data);
                    }
                }
            }
        }

        public void Initialize(float overlayAlpha = 0f)
        {
            Alpha = 1f;
            ParticleAlpha = 1f;
            Direction = new Vector2(0f, 1f);
            this.overlayAlpha = overlayAlpha;
            overlay = GFX.Gui["spotlight/factory/spotlight"];
            // The sub-rectangle trims a one-pixel border from the snow sprite.
            snow = OVR.Atlas["snow"].GetSubtexture(1, 1, 254, 254);
            particles = new Particle[50];
            Reset();
        }

        public void Reset()
        {
            for (int i = 0; i < particles.Length; i++)
            {
                particles[i].Reset(Direction);
                // Overrides the edge spawn from Particle.Reset, so particles start scattered
                // across the screen instead of all entering from one edge.
                particles[i].Position.X = Calc.Random.NextFloat(Engine.Width);
                particles[i].Position.Y = Calc.Random.NextFloat(Engine.Height);
            }
        }

        /// <summary>
        /// Dips the light to 0.1, then 0.5, then 0.1 before restoring it, lasting 0.25 to 0.5
        /// seconds in total; it changes nothing unless a caller runs it as a coroutine.
        /// </summary>
        public System.Collections.IEnumerator Flicker()
{
    hardFlickerAlpha = 0.1f;
    yield return 0.1f + 0.1f * Calc.Random.NextFloat();
    hardFlickerAlpha = 0.5f;
    yield return 0.1f + 0.1f * Calc.Random.NextFloat();
    hardFlickerAlpha = 0.1f;
    yield return 0.05f + 0.05f * Calc.Random.NextFloat();
    hardFlickerAlpha = 1f;
}

        public override void Update(Scene scene)
        {
            base.Update(scene);
            if (AttachAlphaTo != null)
            {
                Alpha = AttachAlphaTo.Percent;
            }

            for (int i = 0; i < particles.Length; i++)
            {
                particles[i].Position += Direction * particles[i].Speed * Engine.DeltaTime;
                // Bob speed swings between -100 and 100 on Y, on top of the drift along Direction.
                particles[i].Position.Y += (float)Math.Sin(particles[i].Sin) * 100f * Engine.DeltaTime;
                particles[i].Sin += Engine.DeltaTime;
                // The 128-pixel margin matches the spawn distance in Particle.Reset, so a freshly
                // respawned particle is not immediately out of bounds.
                if (particles[i].Position.X < -128f || particles[i].Position.X > Engine.Width + 128 || particles[i].Position.Y < -128f || particles[i].Position.Y > Engine.Height + 128)
                {
                    particles[i].Reset(Direction);
                }
            }

            // flicker
            timer -= Engine.DeltaTime;
            if (timer <= 0f)
            {
                // The soft flicker holds a value between 0.7 and 0.8 for 0.01 to 0.51 seconds
                // before picking a new one.
                flickerAlpha = 0.7f + (float)Calc.Random.NextDouble() * 0.1f;
                timer = 0.01f + (float)Calc.Random.NextDouble() * 0.5f;
            }
        }

        public override void Render(Scene scene)
        {
            // A Direction longer than 1 stretches every particle along it: length 10 gives scale
            // (10, 0.2 + 0.5 * 0.8) = (10, 0.6), and length 20 flattens Y to 0.2. The default (0,
            // 1) has length 1, so particles keep their own rotation and unstretched shape.
            float length = Calc.Clamp(Direction.Length(), 0f, 20f);
            float rotation = 0f;
            Vector2 scale = Vector2.One;
            bool stretched = length > 1f;
            if (stretched)
            {
                rotation = Calc.Angle(Direction);
                scale = new Vector2(length, 0.2f + (1f - length / 20f) * 0.8f);
            }

            // Additive blending adds light rather than covering the scene, so dark particle
            // colours and low alphas only brighten it slightly.
            Draw.SpriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.Additive,
                SamplerState.LinearWrap,
                null,
                null,
                null,
                Engine.ScreenMatrix
            );
            
            Color color = Color.White * (Alpha * overlayAlpha * flickerAlpha * hardFlickerAlpha);
            // The overlay is drawn from the raw texture with a fixed 1920 by 1080 source
            // rectangle, in screen space through ScreenMatrix.
            Draw.SpriteBatch.Draw(overlay.Texture.Texture_Safe, Vector2.Zero, new Rectangle(0, 0, 1920, 1080), color);
            
            float alphaOverall = Alpha * ParticleAlpha;
            for (int i = 0; i < particles.Length; i++)
            {
                Color particleColor = particles[i].Color * flickerAlpha * overlayAlpha * Alpha * hardFlickerAlpha;
                float particleRotation = particles[i].Rotation;
                // Alpha is already in particleColor, so at alphaOverall below 1 it is applied twice.
                if (alphaOverall < 1f)
                {
                    particleColor *= alphaOverall;
                }

                snow.DrawCentered(particles[i].Position, particleColor, scale * particles[i].Scale, stretched ? rotation : particleRotation);
            }

            Draw.SpriteBatch.End();
        }
    }
}
