// Stand-in for Monocle's ParticleType and ParticleSystem: particle settings are kept, emitting draws nothing.
using Microsoft.Xna.Framework;

namespace Monocle {
    public class ParticleType {
        public enum ColorModes { Static, Choose, Blink, Fade }
        public enum FadeModes { None, Linear, Late, InAndOut, Slow }
        public enum RotationModes { None, Random, SameAsDirection }

        public MTexture Source;
        public Color Color = Color.White, Color2 = Color.White;
        public ColorModes ColorMode;
        public FadeModes FadeMode;
        public float SpeedMin, SpeedMax, SpeedMultiplier = 1f;
        public Vector2 Acceleration;
        public float Direction, DirectionRange;
        public float LifeMin, LifeMax;
        public float Size = 2f, SizeRange;
        public RotationModes RotationMode;
    }

    public class ParticleSystem : Entity {
        public ParticleSystem(int depth, int maxParticles) {
            Depth = depth;
        }

        /// <summary>
        /// Emit here ignores its arguments and creates no particles, and maxParticles is unused;
        /// Monocle's system updates and draws them.
        /// </summary>
        public void Emit(ParticleType type, Vector2 position, float direction) { }
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) { }
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) { }
    }
}
