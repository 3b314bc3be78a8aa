/*
 * Implements a 120×16 metal platform solid that a scene cracks and then breaks. Crack swaps in the
 * broken texture, drops the platform slightly and kicks up dust, shake and rumble. Break makes it
 * non-solid and starts a fall. Update then accelerates and spins it until it is 32 px below the
 * level bounds, where it removes itself. Crack and Break call SceneAs<Level>, so the platform must
 * be in a Level.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [Tracked(false)]
    [CustomEntity("SolvovanHelper/CollapsingMetal")]
    public class CollapsingMetal : Solid
    {
        private const string TileTexture       = "objects/collapseObjects/BZFR/factory/cutscene/metal_tile";
        private const string BrokenTileTexture = "objects/collapseObjects/BZFR/factory/cutscene/metal_tile_broken";

        private readonly Image image;
        private readonly float rotationDirection;
        private bool  falling;
        private float fallSpeed;
        private float rotationSpeed;

        public CollapsingMetal(Vector2 position) : base(position, 120, 16, true)
        {
            Add(image = new Image(GFX.Game[TileTexture]));
            image.CenterOrigin();
            image.Position = new Vector2(Width / 2f, Height / 2f);
            // Fixed per instance, so each platform spins one way for its whole fall.
            rotationDirection = Calc.Random.Choose(1, -1);
            Depth = -20000;
        }

        /// <summary>
        /// Placement from map data, which ignores the data's size and always uses 120×16.
        /// </summary>
        public CollapsingMetal(EntityData data, Vector2 offset) : this(data.Position + offset) { }

        public void Crack()
        {
            image.Texture = GFX.Game[BrokenTileTexture];
            // The hitbox and anything it carries drop 4 px. The image is then raised 2 px, so the
            // sprite shows only a 2 px sag.
            MoveV(4f);
            image.Y -= 2f;
            EmitEdgeParticles(40);
            SceneAs<Level>().Shake(0.3f);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
        }

        public void Break()
        {
            Audio.Play("event:/BZFR/SFX/Collapse/metalPlatformBreak", Center);
            SceneAs<Level>().Flash(Color.White, false);
            // Turned off before falling, so the platform stops blocking or holding the player as
            // soon as it breaks.
            Collidable = false;
            falling    = true;
            EmitEdgeParticles(20);
            SceneAs<Level>().Shake(0.3f);
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
        }

        private void EmitEdgeParticles(int amount)
        {
            if (!(Scene is Level level)) return;
            // Covers each side edge: 2 px horizontally and the full height. The left side aims at
            // π (leftward) and the right side at 0 (rightward).
            var edgeOffset = new Vector2(2f, Height / 2f);
            level.ParticlesFG.Emit(P_MetalDust, amount, CenterLeft,  edgeOffset, (float)Math.PI);
            level.ParticlesFG.Emit(P_MetalDust, amount, CenterRight, edgeOffset, 0f);
        }

        public override void Update()
        {
            base.Update();
            if (!falling) return;
            // Falls at up to 560 px/s, reached after about 0.62 s at 900 px/s².
            fallSpeed     = Calc.Approach(fallSpeed,     560f, 900f * Engine.DeltaTime);
            // Spin builds up at 1.5 rad/s² toward 1.2 rad/s in the chosen direction, reaching it
            // after 0.8 s.
            rotationSpeed = Calc.Approach(rotationSpeed, rotationDirection * 1.2f, 1.5f * Engine.DeltaTime);
            MoveToNaive(Position + Vector2.UnitY * fallSpeed * Engine.DeltaTime);
            image.Rotation += rotationSpeed * Engine.DeltaTime;
            if (Scene is Level level && Top > level.Bounds.Bottom + 32)
                RemoveSelf();
        }

        /// <summary>
        /// Sparks for cracking and breaking, flickering between the two colours in Blink mode and
        /// falling at 60 px/s².
        /// </summary>
        public static ParticleType P_MetalDust = new ParticleType
        {
            Color           = Calc.HexToColor("ffb775"),
            Color2          = Calc.HexToColor("3d2d3c"),
            ColorMode       = ParticleType.ColorModes.Blink,
            FadeMode        = ParticleType.FadeModes.Late,
            Size            = 1f,
            LifeMin         = 0.3f,
            LifeMax         = 0.7f,
            SpeedMin        = 15f,
            SpeedMax        = 45f,
            SpeedMultiplier = 0.3f,
            Acceleration    = Vector2.UnitY * 60f,
            DirectionRange  = (float)(Math.PI / 3),
        };
    }
}
