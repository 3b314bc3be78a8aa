/*
 * Provides a solid barrier that a scripted collapse drives through three stages. BeginShake makes
 * it rumble, shed dust every 0.08 s and play a looping debris sound. Fall stops that and lets the
 * barrier drop with increasing speed. Destroy scatters texture chunks, shakes and flashes the
 * level, plays a break sound and removes the entity. Its look, debris textures, effects switch and
 * GroupId all come from the placed entity data.
 */
using System;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/CollapseRoomEndBarrier")]
    [Tracked(false)]
    public class CollapseRoomEndBarrier : Solid
    {
        public string GroupId;
        private readonly string texturePath;
        private readonly string debrisPath;
        /// <summary>
        /// Present only when the texture attribute names an existing atlas entry. Every other
        /// member checks it for null or skips it.
        /// </summary>
        private Image       sprite;
        private SoundSource debrisSfx;
        private bool rumbling;
        private bool falling;
        private float fallSpeed;

        private readonly bool disableDebris;

        public CollapseRoomEndBarrier(EntityData data, Vector2 offset)
            : base(data.Position + offset, data.Width, data.Height, true)
        {
            texturePath   = data.Attr("texture", "");
            debrisPath    = data.Attr("debrisPath", "");
            GroupId       = data.Attr("groupId", "");
            disableDebris = data.Bool("disableDebris", false);
            Depth         = -14000;

            if (!string.IsNullOrEmpty(texturePath) && GFX.Game.Has(texturePath))
            {
                Add(sprite = new Image(GFX.Game[texturePath]));
                sprite.CenterOrigin();
                // Centred on the hitbox so that shake offsets in OnShake move it around its
                // middle.
                sprite.Position = new Vector2(Width / 2f, Height / 2f);
            }

            Add(debrisSfx = new SoundSource());
        }

        public override void OnShake(Vector2 amount)
        {
            base.OnShake(amount);
            // Moves the image by the shake amount, so the barrier visibly shakes.
            if (sprite != null) sprite.Position += amount;
        }

        public void ReleaseDebris(int count)
        {
            if (Scene is Level level)
                level.ParticlesFG.Emit(P_ShakeDust, count * 3, BottomCenter, new Vector2(Width / 2f, 2f), (float)(Math.PI / 2));
        }

        public void BeginShake()
        {
            StartShaking();
            rumbling = true;
            debrisSfx.Play("event:/BZFR/SFX/Collapse/debrisFall");
        }

        public void Fall()
        {
            StopShaking();
            rumbling = false;
            debrisSfx.Stop(true);
            falling = true;
        }

        public override void Update()
        {
            base.Update();
            // Only while rumbling, between BeginShake and Fall.
            if (rumbling && Scene.OnInterval(0.08f))
                ReleaseDebris(1);

            if (falling)
            {
                // Accelerates at 400 px/s² up to 180 px/s, which it reaches after 0.45 s.
                fallSpeed = Calc.Approach(fallSpeed, 180f, 400f * Engine.DeltaTime);
                MoveToNaive(Position + Vector2.UnitY * fallSpeed * Engine.DeltaTime);
            }
        }

        private List<MTexture> GetDebrisTextures()
        {
            // Collects every atlas subtexture under debrisPath. If there are none, it falls back
            // to the single texture at that exact path. The list is empty when the path is blank
            // or matches nothing.
            var textures = string.IsNullOrEmpty(debrisPath)
                ? new List<MTexture>()
                : GFX.Game.GetAtlasSubtextures(debrisPath);

            if (textures.Count == 0 && !string.IsNullOrEmpty(debrisPath) && GFX.Game.Has(debrisPath))
                textures = new List<MTexture> { GFX.Game[debrisPath] };

            return textures;
        }

        private void SpawnDebrisAt(Vector2 position, List<MTexture> debrisTextures)
        {
            float direction = Calc.Random.NextFloat() * (float)(Math.PI * 2);
            // Launches at a random angle with 140 to 280 px/s, then subtracts a further 80 to 180
            // px/s vertically, so most chunks fly upward.
            var speed       = Calc.AngleToVector(direction, Calc.Random.Range(140f, 280f));
            speed.Y        -= Calc.Random.Range(80f, 180f);
            var texture     = Calc.Random.Choose(debrisTextures);
            Scene.Add(Engine.Pooler.Create<TankDebris>().Init(position, speed, texture, 500, true));
        }

        public void Destroy()
        {
            var level  = SceneAs<Level>();
            // Captured before RemoveSelf so the sound position is still valid.
            var center = Center;

            var debrisTextures = GetDebrisTextures();
            if (!disableDebris)
            {
                if (debrisTextures.Count > 0)
                {
                    // Splits the barrier into 12 px cells, at least one per axis. For example,
                    // 48×24 gives 4×2 = 8 cells. Each cell has a 20% chance of a chunk at its
                    // centre, jittered by up to 3 px.
                    int cols = (int)Math.Max(1f, Width  / 12f);
                    int rows = (int)Math.Max(1f, Height / 12f);
                    int spawned = 0;
                    for (int row = 0; row < rows; row++)
                        for (int col = 0; col < cols; col++)
                        {
                            if (!Calc.Random.Chance(0.2f)) continue;
                            var jitter = new Vector2(Calc.Random.Range(-3f, 3f), Calc.Random.Range(-3f, 3f));
                            var pos    = TopLeft + new Vector2(col * 12f + 6f, row * 12f + 6f) + jitter;
                            SpawnDebrisAt(pos, debrisTextures);
                            spawned++;
                        }

                    // Guarantee at least 15 chunks spread over the whole barrier.
                    for (; spawned < 15; spawned++)
                    {
                        var pos = TopLeft + new Vector2(
                            Calc.Random.Range(0f, Width),
                            Calc.Random.Range(0f, Height)
                        );
                        SpawnDebrisAt(pos, debrisTextures);
                    }
                }

                // The shake, flash, sparkle and rumble all sit inside the disableDebris check, so
                // disabling debris also silences these effects. With an empty texture list they
                // still run, just without chunks.
                level.Shake(0.3f);
                level.Flash(Color.White * 0.4f);
                level.ParticlesFG.Emit(LightbulbFollower.P_Active, 16, center, new Vector2(Width / 2f, Height / 2f));
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            }

            // Always play the explosion sound, and remove the barrier, regardless of disableDebris.
            Audio.Play("event:/game/03_resort/suite_bad_ceilingbreak", center);
            RemoveSelf();
        }

        /// <summary>
        /// Dust for the rumble. Each particle takes one of the two colours and is pulled down at 90
        /// px/s².
        /// </summary>
        public static ParticleType P_ShakeDust = new ParticleType
        {
            Color           = Calc.HexToColor("3d1734"),
            Color2          = Calc.HexToColor("b4796e"),
            ColorMode       = ParticleType.ColorModes.Choose,
            FadeMode        = ParticleType.FadeModes.Late,
            Size            = 1f,
            LifeMin         = 0.5f,
            LifeMax         = 1f,
            SpeedMin        = 25f,
            SpeedMax        = 70f,
            SpeedMultiplier = 0.4f,
            Acceleration    = Vector2.UnitY * 90f,
            DirectionRange  = (float)(Math.PI / 6),
        };
    }
}
