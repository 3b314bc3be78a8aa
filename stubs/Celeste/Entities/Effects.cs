// Stand-in for Celeste's small effects: SlashFx, AbsorbOrb, TrailManager, Dust, SoundEmitter, LightningStrike, ParticleTypes (nothing is drawn).
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class SlashFx : Entity {
        private float life = 0.2f;

        /// <summary>
        /// The direction is ignored in this stub; Celeste's SlashFx turns its slash sprite to face
        /// that direction.
        /// </summary>
        public static SlashFx Burst(Vector2 position, float direction) {
            SlashFx fx = new SlashFx { Position = position, Depth = -1 };
            Engine.Scene?.Add(fx);
            return fx;
        }

        public override void Update() {
            base.Update();
            life -= Engine.DeltaTime;
            if (life <= 0f)
                RemoveSelf();
        }
    }

    // Flies to an entity (or a point), then disappears.
    public class AbsorbOrb : Entity {
        public Entity AbsorbInto;
        public Vector2? AbsorbTarget;
        private float speed;

        public AbsorbOrb(Vector2 position, Entity into = null, Vector2? absorbTarget = null) : base(position) {
            AbsorbInto = into;
            AbsorbTarget = absorbTarget;
            Depth = -2000000;
        }

        public override void Update() {
            base.Update();
            Vector2? target = AbsorbInto?.Center ?? AbsorbTarget ?? Scene?.Tracker.GetEntity<Player>()?.Center;
            if (target == null) {
                RemoveSelf();
                return;
            }
            speed = Calc.Approach(speed, 300f, 600f * Engine.DeltaTime);
            Position = Calc.Approach(Position, target.Value, speed * Engine.DeltaTime);
            if (Position == target.Value)
                RemoveSelf();
        }
    }

    // After-images of moving entities: nothing is drawn.
    public class TrailManager : Entity {
        public static void Add(Entity entity, Color color, float duration = 1f, bool frozenUpdate = false, bool useRawDeltaTime = false) { }
    }

    public static class Dust {
        public static void Burst(Vector2 position, float direction, int count = 1, ParticleType particleType = null) {
            if (Engine.Scene is Level level)
                for (int i = 0; i < count; i++)
                    level.Particles.Emit(particleType ?? ParticleTypes.Dust, position, direction);
        }
    }

    // A sound played at an entity (traced through Audio).
    public class SoundEmitter : Entity {
        private SoundEmitter(string sfx, Vector2 position) : base(position) {
            Audio.Play(sfx, position);
        }

        public static SoundEmitter Play(string sfx, Entity follow, Vector2? offset = null) {
            SoundEmitter emitter = new SoundEmitter(sfx, (follow?.Position ?? Vector2.Zero) + (offset ?? Vector2.Zero));
            emitter.follow = follow;
            emitter.offset = offset ?? Vector2.Zero;
            Engine.Scene?.Add(emitter);
            return emitter;
        }

        private Entity follow;
        private Vector2 offset;
        /// <summary>
        /// This stub removes the emitter after one second, however long the sound is; Celeste's
        /// SoundEmitter goes away once its sound stops playing.
        /// </summary>
        private float life = 1f;

        public override void Update() {
            base.Update();
            if (follow != null)
                Position = follow.Position + offset;
            life -= Engine.DeltaTime;
            if (life <= 0f)
                RemoveSelf();
        }
    }

    // A lightning bolt in the background: waits its delay, strikes, then goes.
    public class LightningStrike : Entity {
        private float delay;
        private float life = 0.5f;

        /// <summary>
        /// The seed and height are ignored in this stub; Celeste's LightningStrike uses them to
        /// shape and size the bolt it draws.
        /// </summary>
        public LightningStrike(Vector2 position, int seed, float height, float delay = 0f) : base(position) {
            this.delay = delay;
            Depth = 10010;
        }

        public override void Update() {
            base.Update();
            if (delay > 0f) {
                delay -= Engine.DeltaTime;
                return;
            }
            life -= Engine.DeltaTime;
            if (life <= 0f)
                RemoveSelf();
        }
    }

    public static class ParticleTypes {
        public static ParticleType Dust = new ParticleType {
            Color = Color.White, Color2 = Color.Gray, ColorMode = ParticleType.ColorModes.Choose, FadeMode = ParticleType.FadeModes.Late,
            Size = 1f, LifeMin = 0.3f, LifeMax = 0.6f, SpeedMin = 5f, SpeedMax = 15f, DirectionRange = (float)Math.PI / 2f
        };
    }
}
