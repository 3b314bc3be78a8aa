/*
 * A level entity that waits for the player to come near, then plays a timed buildup of shaking,
 * squashing, smoke and sparks, swells briefly, explodes with a flash and flying debris, and leaves
 * rising smoke behind. All of this runs as one coroutine, Sequence, which the constructor adds
 * after reading the map attributes and choosing a depth. The variant string decides depth,
 * particle layer and sounds throughout, and the static particle types are shared by every tank.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/ExplodingTank")]
    public class ExplodingTank : Entity
    {
        /// <summary>
        /// Seconds between the end of the buildup and the explosion, during which the sprite swells
        /// to 1.06 times its size.
        /// </summary>
        private const float PauseDuration = 0.25f;
        /// <summary>
        /// Seconds of smoke emitted after the explosion, after which Sequence returns.
        /// </summary>
        private const float AftermathDuration = 3.0f;
        /// <summary>
        /// Debris pieces thrown per explosion, spawned only when a debris texture is found.
        /// </summary>
        private const int DebrisCount = 50;
        private const int ExplosionParticleCount = 60;
        private const int FireChunkCount = 24;

        /// <summary>
        /// Grey smoke that drifts up and speeds up as it climbs under negative Y acceleration; most
        /// emits below pass their own direction instead of the upward default.
        /// </summary>
        public static ParticleType P_Smoke = new ParticleType
        {
            Source = GFX.Game["particles/blob"],
            Color = Calc.HexToColor("4a4a4a"),
            Color2 = Calc.HexToColor("6e6e6e"),
            ColorMode = ParticleType.ColorModes.Choose,
            FadeMode = ParticleType.FadeModes.Late,
            LifeMin = 1.2f, LifeMax = 2.4f,
            Size = 0.6f,
            SizeRange = 0.5f,
            SpeedMin = 10f, SpeedMax = 25f,
            Direction = -(float)System.Math.PI / 2f,
            DirectionRange = (float)System.Math.PI / 4f,
            Acceleration = new Vector2(0f, -15f),
            RotationMode = ParticleType.RotationModes.Random
        };

        /// <summary>
        /// Short-lived sparks thrown over a wide arc and pulled down by gravity; they are emitted
        /// without a direction argument, so the type's own upward Direction is used.
        /// </summary>
        public static ParticleType P_Sparks = new ParticleType
        {
            Color = Calc.HexToColor("ffd14a"),
            Color2 = Calc.HexToColor("ff7a2a"),
            ColorMode = ParticleType.ColorModes.Choose,
            FadeMode = ParticleType.FadeModes.Linear,
            LifeMin = 0.2f, LifeMax = 0.5f,
            Size = 1f,
            SpeedMin = 40f, SpeedMax = 90f,
            Direction = -(float)System.Math.PI / 2f,
            DirectionRange = (float)System.Math.PI,
            Acceleration = new Vector2(0f, 200f)
        };

        /// <summary>
        /// The main fast burst, spread over a full circle with no acceleration, so it flies
        /// straight out.
        /// </summary>
        public static ParticleType P_Explosion = new ParticleType
        {
            Color = Calc.HexToColor("ffb84a"),
            Color2 = Calc.HexToColor("ff3a14"),
            ColorMode = ParticleType.ColorModes.Choose,
            FadeMode = ParticleType.FadeModes.Late,
            LifeMin = 0.5f, LifeMax = 1.1f,
            Size = 2f,
            SizeRange = 1f,
            SpeedMin = 120f, SpeedMax = 280f,
            DirectionRange = (float)System.Math.PI * 2f,
            RotationMode = ParticleType.RotationModes.Random
        };

        /// <summary>
        /// Slower burning chunks over a full circle that fall under gravity.
        /// </summary>
        public static ParticleType P_FireChunks = new ParticleType
        {
            Color = Calc.HexToColor("ff6a14"),
            Color2 = Calc.HexToColor("3a1a0a"),
            ColorMode = ParticleType.ColorModes.Choose,
            FadeMode = ParticleType.FadeModes.Late,
            LifeMin = 0.9f, LifeMax = 1.8f,
            Size = 1f,
            SizeRange = 0.5f,
            SpeedMin = 80f, SpeedMax = 220f,
            DirectionRange = (float)System.Math.PI * 2f,
            Acceleration = new Vector2(0f, 180f),
            RotationMode = ParticleType.RotationModes.Random
        };

        private readonly string spritePath;
        private readonly string debrisPath;
        private readonly string variant;
        /// <summary>
        /// Pixel distance between the player's Center and the tank's Center below which the
        /// sequence starts.
        /// </summary>
        private readonly float distanceToTrigger;
        /// <summary>
        /// Seconds of buildup; progress is t divided by this, and a value of zero or less skips the
        /// buildup loop entirely, so that division is never reached.
        /// </summary>
        private readonly float buildupDuration;

        /// <summary>
        /// Stays null when spritePath is not in the atlas; every use checks for null, so a tank
        /// without a sprite still triggers and explodes.
        /// </summary>
        private Image sprite;
        private bool triggered;
        private SoundSource buildupSfx;

        public ExplodingTank(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            spritePath = data.Attr("spritePath", "objects/collapseObjects/BZFR/factory/tank/fg_tank");
            debrisPath = data.Attr("debrisPath", "objects/collapseObjects/BZFR/factory/tank/fg_debris");
            variant = data.Attr("variant", "foreground");
            distanceToTrigger = data.Float("distanceToTrigger", 48f);
            buildupDuration = data.Float("buildupDuration", 1.2f);

            // Only the exact value "background" puts the tank behind the level; any other variant
            // string gets foreground depth, particles and buildup loop. The explosion in Sequence
            // instead tests for exactly "foreground", so an unknown variant explodes with the
            // background sound and no shake or rumble.
            Depth = variant == "background" ? 9000 : -14000;

            // Origin at the bottom centre plus a downward offset of half the height centres the
            // image on the entity; a 64-pixel-tall sprite spans -32 to +32, the heights used for
            // the smoke below.
            if (GFX.Game.Has(spritePath))
            {
                sprite = new Image(GFX.Game[spritePath]);
                sprite.Origin = new Vector2(sprite.Width / 2f, sprite.Height);
                sprite.Position = new Vector2(0f, sprite.Height / 2f);
                Add(sprite);
            }

            Add(buildupSfx = new SoundSource());
            Add(new Coroutine(Sequence()));
        }

        /// <summary>
        /// Same rule as the depth choice: only "background" uses the background particle layer.
        /// </summary>
        private ParticleSystem GetParticleSystem(Level level)
        {
            return variant == "background" ? level.ParticlesBG : level.ParticlesFG;
        }

        private IEnumerator Sequence()
        {
            // Polls every frame; while no Player is tracked the tank simply keeps waiting.
            while (!triggered)
            {
                Player player = Scene.Tracker.GetEntity<Player>();
                if (player != null && Vector2.Distance(player.Center, Center) < distanceToTrigger)
                {
                    triggered = true;
                    break;
                }
                yield return null;
            }

            string audio = variant == "background"
                ? "event:/BZFR/SFX/Collapse/explosionLoop_bg"
                : "event:/BZFR/SFX/Collapse/explosionLoop";
            buildupSfx.Play(audio);

            Level level = SceneAs<Level>();
            ParticleSystem particles = GetParticleSystem(level);

            float t = 0f;
            while (t < buildupDuration)
            {
                float progress = t / buildupDuration;

                if (sprite != null)
                {
                    // Horizontal shake grows from 0.25 to 0.75 pixels; at progress 0.5 the offset
                    // is random within ±0.5.
                    float jitter = MathHelper.Lerp(0.25f, 0.75f, progress);
                    sprite.Position = new Vector2(Calc.Random.Range(-jitter, jitter), sprite.Height / 2f);
                    // Eases scale back to 1 at 4 units per second, undoing the squash applied on
                    // each 0.08-second pulse below.
                    sprite.Scale.X = Calc.Approach(sprite.Scale.X, 1f, Engine.DeltaTime * 4f);
                    sprite.Scale.Y = Calc.Approach(sprite.Scale.Y, 1f, Engine.DeltaTime * 4f);
                }

                if (Scene.OnInterval(0.08f))
                {
                    if (sprite != null)
                    {
                        // Squash grows with the square of progress: 0.0125 at halfway, 0.05 at the
                        // end, giving scale (1.05, 0.95).
                        float recoil = 0.05f * progress * progress;
                        sprite.Scale = new Vector2(1f + recoil, 1f - recoil);
                    }
                    // Smoke from the sprite's top edge on every pulse.
                    particles.Emit(P_Smoke, 4, Position + new Vector2(0f, -32f), new Vector2(16f, 2f), -(float)System.Math.PI / 2f);

                    // From 30% progress, side vents puff left (angle π) and right (angle 0) at
                    // random heights.
                    if (progress > 0.3f)
                    {
                        particles.Emit(P_Smoke, 2, Position + new Vector2(-24f, Calc.Random.Range(-20f, 8f)), new Vector2(2f, 4f), (float)System.Math.PI);
                        particles.Emit(P_Smoke, 2, Position + new Vector2(24f, Calc.Random.Range(-20f, 8f)), new Vector2(2f, 4f), 0f);
                    }
                }

                // In the last 40%, leaks appear at random points on the body, pointing in random
                // directions.
                if (Scene.OnInterval(0.12f) && progress > 0.6f)
                {
                    Vector2 leakPos = Position + new Vector2(Calc.Random.Range(-22f, 22f), Calc.Random.Range(-28f, 24f));
                    float leakDir = Calc.Random.NextAngle();
                    particles.Emit(P_Smoke, 2, leakPos, Vector2.One * 2f, leakDir);
                }

                if (Scene.OnInterval(0.06f) && progress > 0.3f)
                {
                    particles.Emit(P_Sparks, 1, Position + new Vector2(0f, -32f), new Vector2(18f, 2f));
                }

                t += Engine.DeltaTime;
                yield return null;
            }

            // Stopping the loop and recentring the sprite removes the buildup jitter before the
            // swell.
            buildupSfx.Stop();

            if (sprite != null)
            {
                sprite.Position = new Vector2(0f, sprite.Height / 2f);
            }

            t = 0f;
            while (t < PauseDuration)
            {
                if (sprite != null)
                {
                    // Linear swell from 1 to 1.06; halfway through the pause the scale is 1.03,
                    // overwriting any leftover squash.
                    float scale = 1f + 0.06f * (t / PauseDuration);
                    sprite.Scale = Vector2.One * scale;
                }
                t += Engine.DeltaTime;
                yield return null;
            }

            // Only the exact "foreground" variant shakes the screen and rumbles; every other
            // variant uses the background sound.
            string explosionAudio = "event:/BZFR/SFX/Collapse/explosionEnd_bg";
            if (variant == "foreground")
            {
                level.Shake(0.4f);
                Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
                explosionAudio = "event:/BZFR/SFX/Collapse/explosionEnd";
            }
            Audio.Play(explosionAudio, Position);
            level.Flash(Color.White * 0.1f, false);

            // Only the sprite is hidden; the entity stays in the scene for the aftermath.
            if (sprite != null)
                sprite.Visible = false;

            particles.Emit(P_Explosion, ExplosionParticleCount, Position, Vector2.One * 8f);
            particles.Emit(P_FireChunks, FireChunkCount, Position, Vector2.One * 6f);

            // Numbered subtextures are tried first, then a single texture at the same path; if
            // neither exists, no debris is spawned.
            List<MTexture> debrisTextures = GFX.Game.GetAtlasSubtextures(debrisPath);
            if (debrisTextures.Count == 0 && GFX.Game.Has(debrisPath))
                debrisTextures = new List<MTexture> { GFX.Game[debrisPath] };

            if (debrisTextures.Count > 0)
            {
                for (int i = 0; i < DebrisCount; i++)
                {
                    // A random direction at 200–400 speed plus an extra 100–250 upward, biasing
                    // pieces upward: a straight-down 200 with 250 lift ends moving up at 50.
                    float angle = Calc.Random.NextFloat((float)System.Math.PI * 2f);
                    Vector2 velocity = Calc.AngleToVector(angle, Calc.Random.Range(200f, 400f));
                    velocity.Y -= Calc.Random.Range(100f, 250f);
                    MTexture tex = Calc.Random.Choose(debrisTextures);
                    // Each pooled piece gets the tank's Center, this velocity, a random texture
                    // and the tank's Depth.
                    Scene.Add(Engine.Pooler.Create<TankDebris>().Init(Center, velocity, tex, Depth, false));
                }
            }

            // Aftermath smoke from the bottom edge every 0.12 seconds for AftermathDuration.
            t = 0f;
            while (t < AftermathDuration)
            {
                if (Scene.OnInterval(0.12f))
                {
                    particles.Emit(P_Smoke, 3, Position + new Vector2(0f, 32f), new Vector2(20f, 2f), -(float)System.Math.PI / 2f);
                }
                t += Engine.DeltaTime;
                yield return null;
            }
        }
    }
}
