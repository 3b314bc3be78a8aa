// Stand-in for Monocle's ParticleType and ParticleSystem: particle settings are kept, emitting only counts.
using System;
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
        public float Friction;
        public float Direction, DirectionRange;
        public float LifeMin, LifeMax;
        public float Size = 2f, SizeRange;
        public float SpinMin, SpinMax;
        public bool SpinFlippedChance;
        public RotationModes RotationMode;
        public bool ScaleOut;
        public bool UseActualDeltaTime;

        public ParticleType() { }

        public ParticleType(ParticleType copy) {
            Source = copy.Source;
            Color = copy.Color;
            Color2 = copy.Color2;
            ColorMode = copy.ColorMode;
            FadeMode = copy.FadeMode;
            SpeedMin = copy.SpeedMin;
            SpeedMax = copy.SpeedMax;
            SpeedMultiplier = copy.SpeedMultiplier;
            Acceleration = copy.Acceleration;
            Friction = copy.Friction;
            Direction = copy.Direction;
            DirectionRange = copy.DirectionRange;
            LifeMin = copy.LifeMin;
            LifeMax = copy.LifeMax;
            Size = copy.Size;
            SizeRange = copy.SizeRange;
            SpinMin = copy.SpinMin;
            SpinMax = copy.SpinMax;
            SpinFlippedChance = copy.SpinFlippedChance;
            RotationMode = copy.RotationMode;
            ScaleOut = copy.ScaleOut;
            UseActualDeltaTime = copy.UseActualDeltaTime;
        }
    }

    public class ParticleSystem : Entity {
        public int MaxParticles;
        public int Emitted;
        public ParticleType LastType;

        public ParticleSystem(int depth, int maxParticles) {
            Depth = depth;
            MaxParticles = maxParticles;
        }

        public void Clear() { }

        private void Count(ParticleType type, int amount) {
            LastType = type;
            Emitted += amount;
        }

        public void Emit(ParticleType type, Vector2 position) => Count(type, 1);
        public void Emit(ParticleType type, Vector2 position, float direction) => Count(type, 1);
        public void Emit(ParticleType type, Vector2 position, Color color) => Count(type, 1);
        public void Emit(ParticleType type, Vector2 position, Color color, float direction) => Count(type, 1);
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) => Count(type, amount);
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) => Count(type, amount);
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, Color color) => Count(type, amount);
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, Color color, float direction) => Count(type, amount);
        public void Emit(ParticleType type, Entity track, int amount, Vector2 position, Vector2 positionRange, float direction) => Count(type, amount);
    }
}
